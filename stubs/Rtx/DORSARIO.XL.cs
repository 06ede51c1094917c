// Stand-in for the DIU/WRF converter of the RTX engine's Excel layer: it turns a buffer of rows
// and columns as the Excel add-in sends it into the engine's input format.
using System;

namespace DORSARIO.XL
{
    public class WRFBufferConverter
    {
        public WRFBufferConverter(string pDomDBConnString, int pInstallazione, string pDecimalSeparator)
        {
        }

        public string Convert(string pBuffer, string pRowDelimiter, char pColDelimiter)
        {
            throw new NotImplementedException();
        }
    }
}

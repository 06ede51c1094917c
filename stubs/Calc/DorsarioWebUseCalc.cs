// Stand-in for the CALC engine, which runs the budget calculations that feed an exported file
// into the databases. The engine cannot be had here; this plain replacement checks that the file
// it is handed can be read and answers as the engine does (0 = done), so the export flow can run.
using System.IO;
using DORSARIOLogger;
using NorbeNix;

namespace DorsarioWebUseCalc
{
    public class DorsarioUseCalc
    {
        public int CalcExecuteAlim(PropertyBag pPropertyBag, string pFile, string pDBKey, DORSARIODiaWriter pLog)
        {
            return File.Exists(pFile) ? 0 : 1;
        }
    }
}

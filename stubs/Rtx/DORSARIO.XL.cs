// Stand-in for the DIU/WRF converter of the RTX engine's Excel layer: it turns a buffer of rows
// and columns as the Excel add-in sends it (the cells of a sheet) into the engine's input format.
// The engine itself is a stand-in that only needs a readable file (see NorbeNix.cs), so this one
// writes the plainest such file: one line a non-empty row, its cells trimmed and joined with ';',
// the decimal comma of a number turned into the decimal separator it is given.
using System;
using System.Globalization;
using System.Linq;

namespace DORSARIO.XL
{
    public class WRFBufferConverter
    {
        private readonly string _decimalSeparator;

        public WRFBufferConverter(string pDomDBConnString, int pInstallazione, string pDecimalSeparator)
        {
            _decimalSeparator = pDecimalSeparator;
        }

        public string Convert(string pBuffer, string pRowDelimiter, char pColDelimiter)
        {
            return string.Concat(pBuffer.Split(new string[] { pRowDelimiter }, StringSplitOptions.RemoveEmptyEntries)
                .Where(row => row.Trim() != "")
                .Select(row => string.Join(";", row.Split(pColDelimiter).Select(_Cell)) + Environment.NewLine));
        }

        private string _Cell(string pCell)
        {
            decimal value;
            string cell = pCell.Trim();
            return cell.Contains(",") && decimal.TryParse(cell.Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out value)
                ? cell.Replace(",", _decimalSeparator) : cell;
        }
    }
}

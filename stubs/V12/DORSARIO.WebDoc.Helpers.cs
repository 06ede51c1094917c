// Stand-in for the V12 web platform's converters (see DORSARIO.WebBudget.Common.cs): the company
// (azienda) of a bank is its number in five digits, as the banks of the input files are written
// ("1" gives "00001"); no bank gives "".
namespace DORSARIO.WebDoc.Helpers
{
    public static class CommonConverterHelper
    {
        public static string FormatAzienda(string pAzienda)
        {
            return string.IsNullOrWhiteSpace(pAzienda) ? "" : BankToAzienda(int.Parse(pAzienda));
        }

        public static string BankToAzienda(int pBank)
        {
            return pBank.ToString("00000");
        }
    }
}

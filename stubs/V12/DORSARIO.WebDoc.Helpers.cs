// Stand-in for the V12 web platform's converters (see DORSARIO.WebBudget.Common.cs).
using System;

namespace DORSARIO.WebDoc.Helpers
{
    public static class CommonConverterHelper
    {
        public static string FormatAzienda(string pAzienda) { throw new NotImplementedException(); }
        public static string BankToAzienda(int pBank) { throw new NotImplementedException(); }
    }
}

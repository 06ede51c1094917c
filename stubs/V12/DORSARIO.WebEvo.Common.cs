// Stand-in for the V12 web platform's constants (see DORSARIO.WebBudget.Common.cs).
namespace DORSARIO.WebEvo.Common
{
    public static class CommonBaseConstant
    {
        public enum SystemContextEnum
        {
            Unknow,
            VariazioniAuto
        }
    }
}

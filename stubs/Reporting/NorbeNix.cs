// Stand-in for the reporting engine's factory of packages (see DORSARIOPackageManager.cs).
using DORSARIODataManager;
using DORSARIOPackageManager;

namespace NorbeNix
{
    public static class DORSARIOGetObject
    {
        public static DORSARIOPackage GetReportingObject(PropertyBag pPropertyBag, string pPropKeyName, string pTipologia, string pTipo, string pNome,
            bool pFlag, string pPackagePath, string pReportPath, RDBDBDefinition pDati, RDBDBDefinition pDomini, int pMese, int pAnno, int pBanca,
            string pOther, bool pFlag2, bool pFlag3)
        {
            return new DORSARIOPackage(pNome, pBanca);
        }

        public static DORSARIOPackage GetReportingObject(TrkReportingProperty pFormat, string pPackagePath, RDBDBDefinition pDati, RDBDBDefinition pDomini,
            int pMese, int pAnno, int pBanca, string pOther, bool pFlag2, bool pFlag3)
        {
            return new DORSARIOPackage(System.IO.Path.GetFileNameWithoutExtension(pPackagePath), pBanca);
        }
    }
}

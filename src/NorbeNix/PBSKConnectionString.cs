namespace NorbeNix
{
    /// <summary>
    /// Criteria of a per-bank key of the PropertyBag: the bank and, optionally, the class of the
    /// database ("U" variations, "N" customers, or a report type).
    /// </summary>
    public class PBSKConnectionString
    {
        /// <param name="pAltro">every caller passes null; it takes no part in the look-up</param>
        public PBSKConnectionString(string pBanca, string pClasse = null, object pAltro = null)
        {
            int banca;
            Banca = int.TryParse(pBanca, out banca) ? banca.ToString() : pBanca;
            Classe = pClasse;
        }

        public string Banca { get; private set; }
        public string Classe { get; private set; }
    }
}

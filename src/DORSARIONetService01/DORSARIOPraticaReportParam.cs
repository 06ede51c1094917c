/*
 * Holds one report parameter of a practice, built from the rows of a
 * DORSARIOVariazione.TrkPrtFaseReportParam buffer and logged through the owning
 * DORSARIOVariazione. The constructors create empty NDG maps and then call _Load, which copies the
 * descriptive fields from the first row and joins every row's value into ValParametro using
 * cSepCol. For entity type "11" the values are NDGs, and two maps let GetNdg resolve an NDG to its
 * stored text. OverrideValue can later replace the value and rebuild those maps. ParamAbil asks
 * the permission services on every read whether UserAbil may use the current value.
 */
using System;
using System.Collections;
using DORSARIOLogger;
using NorbeNix;


namespace NorbeNix.DORSARIONetService01
{
	public class DORSARIOPraticaReportParam
	{
        private DORSARIOVariazione _variazione = null;
        /// <summary>
        /// Three levels up this chain is the object whose PraticaValida flag _VerifyAbil clears
        /// when permissions cannot be read.
        /// </summary>
        internal DORSARIOPraticaReport _container = null;

		public int Banca = 0;
		public string CodPratica = "";
		public int PReport = 0;
		public string Parametro = "";
		public string Descrizione = "";
		public string TipoEntita = "";
		public string CodEntita = "";
		public string PuntoDiVista = "";
		public int Livello = 0;
		public string ValoriAmmessi = "";
		public string ValDefault = "";
		public string Cella = "";
		public string Tipo = "";
		public int Lunghezza = 0;
		public string ValParametro = "";
		public string ValParametroDescr = "";
		/// <summary>
		/// For type "11", keyed by a progressive string, with values of the form NDG + cSepCol +
		/// heading; _ndgList maps each NDG back to that key.
		/// </summary>
		public SortedList NdgList = null;
        public Hashtable _ndgList = null;
        public string UserAbil = "";
        public string ProfileAbil = "";


        /// <summary>
        /// Recomputed on every read, so each access calls the permission services again.
        /// </summary>
        public bool ParamAbil
        {
            get
            {
                return _VerifyAbil();
            }
        }


        public DORSARIOPraticaReportParam(DORSARIOVariazione pVariazione, int pBanca, string pCodPratica, int pPReport, string pParam)
		{
            _variazione = pVariazione;
			NdgList = new SortedList();
            _ndgList = new Hashtable();
            _Load(pBanca, pCodPratica, pPReport, pParam);
		}

        /// <summary>
        /// The maps are created before _Load because _Load adds to them for type "11" rows;
        /// UserAbil is still empty here, so the load log carries an empty user.
        /// </summary>
        public DORSARIOPraticaReportParam(DORSARIOVariazione pVariazione, DORSARIOVariazione.TrkPrtFaseReportParam pTrkParams, DORSARIOPraticaReport pContainer)
		{
            _variazione = pVariazione;
            _container = pContainer;
			NdgList = new SortedList();
            _ndgList = new Hashtable();
            _Load(pTrkParams);
		}

        /// <summary>
        /// UserAbil is set before _Load so that the load log records it, and it also turns on the
        /// checks in _VerifyAbil.
        /// </summary>
        public DORSARIOPraticaReportParam(DORSARIOVariazione pVariazione, DORSARIOVariazione.TrkPrtFaseReportParam pTrkParams, string pUserAbil, string pProfileAbil, DORSARIOPraticaReport pContainer)
        {
            _variazione = pVariazione;
            _container = pContainer;
            NdgList = new SortedList();
            _ndgList = new Hashtable();
            UserAbil = pUserAbil;
            ProfileAbil = pProfileAbil;
            _Load(pTrkParams);
        }

        /// <summary>
        /// Looks the NDG up in _ndgList to get its key, then returns NdgList's entry for that key,
        /// e.g. "123" → "1" → "123" + cSepCol + heading.
        /// </summary>
        public string GetNdg(string pNdg)
        {
            return NdgList[_ndgList[pNdg]].ToString();
        }
        /// <summary>
        /// For type "11" the maps are rebuilt with positional keys "0", "1", … rather than the
        /// progressives that _Load used. With values A and B and descriptions X and Y, NdgList
        /// becomes {"0": A+sep+X, "1": B+sep+Y} and _ndgList becomes {A: "0", B: "1"}.
        /// </summary>
        public void OverrideValue(string pNewValue, string pNewValueDescr)
        {
            ValParametro = pNewValue;
            ValParametroDescr = pNewValueDescr;
            if (TipoEntita == "11")
            {
                NdgList = new SortedList();
                _ndgList = new Hashtable();
                
                // Only the first character of cSepCol is used to split, while the stored strings
                // are joined with the whole of cSepCol.
                string[] aValori = ValParametro.Split(DORSARIOVariazione.cSepCol.ToCharArray()[0]);
                string[] aDescrizioni = ValParametroDescr.Split(DORSARIOVariazione.cSepCol.ToCharArray()[0]);
                // The description must have at least as many pieces as the value, or
                // aDescrizioni[x] goes out of range; a repeated identifier makes _ndgList.Add throw.
                for (int x = 0; x < aValori.Length; x++)
                {
                    NdgList.Add(x.ToString(), aValori[x] + DORSARIOVariazione.cSepCol + aDescrizioni[x]);
                    _ndgList.Add(aValori[x], x.ToString());
                }
            }
        }

		private void _Load(int pBanca, string pCodPratica, int pPReport, string pParam)
		{
		}

		/// <summary>
		/// The buffer holds one row per value, and all rows describe the same parameter.
		/// </summary>
		private void _Load(DORSARIOVariazione.TrkPrtFaseReportParam pTrkReport)
		{
            DateTime dtStart = System.DateTime.Now;
			System.Text.StringBuilder sbValori = new System.Text.StringBuilder();
            System.Text.StringBuilder sbDescrizioni = new System.Text.StringBuilder();
            // One wrapper is reused, and each row is loaded into it through Buffer.
            DORSARIOVariazione.TrkPrtFaseReportParam trkParam = new DORSARIOVariazione.TrkPrtFaseReportParam();
			foreach (object[] oRow in pTrkReport.ReadObject)
			{
				trkParam.Buffer = oRow;
                // An empty CodPratica marks that no header has been taken yet, so the descriptive
                // fields come from the first row that has a non-empty code.
                if (CodPratica == "")
                {
                    Banca = trkParam.Banca;
                    CodPratica=trkParam.CodPratica;
                    PReport = trkParam.PReport;
                    Parametro = trkParam.Parametro;
                    Descrizione = trkParam.DescrizioneParametro;
                    TipoEntita = trkParam.TipoEntita;
                    CodEntita = trkParam.CodEntita;
                    PuntoDiVista = trkParam.PuntoDiVista;
                    Livello = trkParam.Livello;
                    ValoriAmmessi = trkParam.ValoriAmmessi;
                    ValDefault = trkParam.ValDefault;
                    Cella = trkParam.Cella;
                    Tipo = trkParam.TipoParam;
                    Lunghezza = trkParam.Lunghezza;
                }
                // Separators are added to both builders on every row after the first, so for type
                // "11" sbDescrizioni collects only separators and no descriptions.
                if (sbValori.Length > 0) sbValori.Append(DORSARIOVariazione.cSepCol);
                if (sbDescrizioni.Length > 0) sbDescrizioni.Append(DORSARIOVariazione.cSepCol);
                // The branch follows each row's own TipoEntita, not the field copied from the
                // header.
                if (trkParam.TipoEntita == "11")
                {
                    sbValori.Append(trkParam.Ndg);
                    // SortedList.Add and Hashtable.Add throw on a key that is already present, so
                    // a repeated progressive or NDG stops the load.
                    NdgList.Add(trkParam.ProgressivoNdg, trkParam.Ndg + DORSARIOVariazione.cSepCol + trkParam.Intestazione);
                    _ndgList.Add(trkParam.Ndg, trkParam.ProgressivoNdg);
                }
                else
                {
                    sbValori.Append(trkParam.ValParam);
                    sbDescrizioni.Append(trkParam.ValParamDescr);
                }
			}
            // Rows with values "A" and "B" give ValParametro "A" + cSepCol + "B".
            ValParametro = sbValori.ToString();
            ValParametroDescr = sbDescrizioni.ToString();
            // Records the elapsed milliseconds of the load at log level 10.
            _variazione._WriteLog(new DORSARIOLogger.DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Status, "Load Parametri", 1, UserAbil, System.DateTime.Now.Subtract(dtStart).TotalMilliseconds, "Caricamento parametro: " + Parametro), 10);
		}

        private bool _VerifyAbil()
        {
            // With no user set, every parameter counts as allowed.
            if (UserAbil.Trim() == "") return true;
            if (TipoEntita == "11")
            {
                DORSARIOPermission.RDBNDGAbil ndgAbil = new DORSARIOPermission.RDBNDGAbil(_variazione._mPropertyBag, UserAbil,
                                                                    Banca.ToString(),
                                                                    _variazione._mPropertyBag[_variazione._mPropertyBag.RICANA_ENTITYFORABIL].ToString());
                // Access is granted only when the service returns as many allowed NDGs as the
                // value has pieces, so 2 allowed out of 3 gives false.
                System.Collections.ArrayList alNdgAbil = ndgAbil.GetNDGAbil(ValParametro.Split(DORSARIOVariazione.cSepCol.ToCharArray()[0]));
                if (alNdgAbil.Count == ValParametro.Split(DORSARIOVariazione.cSepCol.ToCharArray()[0]).Length) return true;
            }
            else
            {
                // For other types, access is granted if any structure returned for the user has
                // the whole ValParametro as a key in Elementi; the value is not split.
                using (DORSARIOPermission.DORSARIOWebPermission perm = new DORSARIOPermission.DORSARIOWebPermission(_variazione._mPropertyBag))
                {
                    System.Collections.ArrayList alStrutture = null;
                    try
                    {
                        alStrutture = perm.GetUserParamPermission(UserAbil,
                                                        _variazione._mPropertyBag[_variazione._mPropertyBag.INSTALLAZIONE].
                                                            ToString(),
                                                        Banca.ToString(),
                                                        TipoEntita,
                                                        Parametro,
                                                        PuntoDiVista,
                                                        CodEntita,
                                                        Livello,
                                                        true);

                    }
                    catch (Exception Exc)
                    {
                        // The exact type is compared, so subclasses of
                        // DORSARIOApplicationException fall through to the rethrow.
                        if (Exc.GetType() == typeof(DORSARIOApplicationException))
                        {
                            if (((DORSARIOApplicationException)Exc).SourceType == typeof(DORSARIOPermission.DORSARIOWebPermission))
                                if (((DORSARIOApplicationException)Exc).Code == 1)
                                {
                                    // Code 1 from DORSARIOWebPermission denies access and, when
                                    // the whole container chain exists, marks the top-level
                                    // practice as invalid.
                                    if (_container != null && _container._container != null && _container._container._container != null) _container._container._container.PraticaValida = false;
                                    return false;
                                }
                        }
                        // Any other failure goes to the caller of ParamAbil.
                        throw;
                    }
                    foreach (DORSARIOStructManager.DORSARIOStrutture struttura in alStrutture)
                        if (struttura.Elementi.ContainsKey(ValParametro)) 
                            return true;
                }
            }
            // Reached when the NDG counts differ or no structure contains the value.
            return false;
        }
	}
}

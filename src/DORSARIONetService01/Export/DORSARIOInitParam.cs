namespace NorbeNix.DORSARIONetService01.Export
{
	/// <summary>
	/// Set di parametri da utilizzare per l'inizializzazione della classe.
	/// </summary>
	public struct DORSARIOInitParam
	{
		/// <summary>
		/// La stringa di connessione di default,
		/// verrà utilizzata solo se non sono stati impostati
		/// i valori dei singoli nomi tabelle
		/// </summary>
		public string ConnString;
		/// <summary>
		/// E' il nome della tabella di configurazione (PCFG_TABLE_CONFIG),
		/// se non è definito allora non dovrebbe esistere nessun eccesione
		/// </summary>
		public string TableConfig;
		/// <summary>
		/// E' il titolo dell'applicazione, servirà per i log trace e debug
		/// </summary>
		public string Title;		
		/// <summary>
		/// E' il nomefile di log
		/// </summary>
		public string LogFile;
		/// <summary>
		/// E' il livello di log
		/// </summary>
		public string LogLevel;
		/// <summary>
		/// ESTRAZIONI SPIA (E7138) - Filtro sui codici ABI, se mandati con separatore virgola.
		/// </summary>
        public string BankIn;
        /// <summary>
        /// ESTRAZIONI SPIA (E7138) - Filtro di esclusione sui codici ABI, se mandati con separatore virgola.
        /// </summary>
        public string BankNotIn;
		/// <summary>
		/// ESTRAZIONI SPIA (E7138) - Filtro sui codici Piano Conti, se mandati con separatore virgola.
		/// </summary>
        public string CodPrtIn;
        /// <summary>
        /// ESTRAZIONI SPIA (E7138) - Filtro di esclusione sui codici Piano Conti, se mandati con separatore virgola.
        /// </summary>
        public string CodPrtNotIn;
		/// <summary>
		/// ESTRAZIONI SPIA (E7138) - Filtro sui codici Periodo, se mandati con separatore virgola. I codici Periodo sono univoci a livello di Banca.
		/// </summary>
        public string CodPeriodIn;
        /// <summary>
        /// ESTRAZIONI SPIA (E7138) - Filtro di esclusione sui codici Periodo, se mandati con separatore virgola. I codici Periodo sono univoci a livello di Banca.
		/// </summary>
        public string CodPeriodNotIn;
		/// <summary>
		/// ESTRAZIONI SPIA (E7138) - Filtro sui Stati Bilancio, se mandati con separatore virgola.
		/// </summary>
        public string StateIn;
        /// <summary>
        /// ESTRAZIONI SPIA (E7138) - Filtro di esclusione sui Stati Bilancio, se mandati con separatore virgola.
        /// </summary>
        public string StateNotIn;
		/// <summary>
		/// ESTRAZIONI SPIA (E7138) - Percorso completo (UNC), comprensivo del nome file, del file di output.
		/// </summary>
        public string OutPathFileSpia;
 		/// <summary>
		/// ESTRAZIONI SPIA (E7138) - "Y" per cancellare i records esistenti per l'abi selezionato, in modo da garantire l'idempotenza del processo.
		/// E' consigliato l'utilizzo sempre di questo campo con un flagdelete="Y", per ridurre la dimensione del file di estrazione.
		/// </summary>
        public string FlagDelete;
		/// <summary>
		/// ESTRAZIONI SPIA (E7138) - Filtro sui codici ModalitaRiportoRiga, se mandati con separatore virgola.
		/// </summary>
        public string ModalitaIn;
        /// <summary>
        /// ESTRAZIONI SPIA (E7138) - Filtro di esclusione sui codici ModalitaRiportoRiga, se mandati con separatore virgola.
        /// </summary>
        public string ModalitaNotIn;
		/// <summary>
		/// Utilizzo il valore della Navigation per applicare i filtri sui record nelle estrazioni.
		/// Utilizzato in WARM, per incrementare le performance di navigazione contestuale.
		/// </summary>
		public bool UseFileNavigation;
	}
}

/*
 * Reads the approval steps of one practice from the database and answers authorization questions
 * about them. A constructor takes a practice, phase or report context and resolves the bank and
 * practice code from it. _Init then runs a single query and groups the rows into IterComplete and
 * IterCompleteSorted, which share the same ArrayList instances. The authorization properties
 * recompute on every read. The phase and report checks only look at steps of the current phase and
 * report, when these are set. The user check asks the permission object for each entity type and
 * point of view, then matches the returned structures against the step entity codes.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

namespace NorbeNix.DORSARIONetService01
{
    public class DORSARIOPraticaIter
    {
        /// <summary>
        /// The column order fixes the buffer indices read by DORSARIOReportIterProperty: 0-5
        /// report, 6-12 step, 13-15 phase. The entity column is built as "code:description", which
        /// is why the code is later taken with Split(':')[0].
        /// </summary>
        const string _sqlIter = @"SELECT R.BANCA, R.COD_PRATICA, R.P_REPORT, R.TIPO_REPORT, R.NOME_REPORT, R.DESCRIZIONE
                , I.TIPO_ENTITA, I.PUNTO_DI_VISTA, I.COD_ENTITA + ':'+ D.DESCRIZIONE_VAL_ENTITA, I.AUTORIZZATA, I.UID, I.DATA, I.ORA, A.FASE, A.D_FASE, A.PROGRESSIVO
                FROM VWAPRA A
                INNER JOIN VWAReport R ON A.BANCA=R.BANCA AND A.COD_PRATICA=R.COD_PRATICA AND A.P_REPORT=R.P_REPORT 
                INNER JOIN VWAIter I ON R.BANCA=I.BANCA AND R.COD_PRATICA=I.COD_PRATICA AND R.P_REPORT=I.P_REPORT 
                INNER JOIN REDVEN D ON R.BANCA=D.BANCA AND I.TIPO_ENTITA=D.TIPO_ENTITA AND I.COD_ENTITA=D.COD_ENTITA
                WHERE A.BANCA=@BANCA AND A.COD_PRATICA=@COD_PRATICA ORDER BY R.BANCA, R.COD_PRATICA, A.PROGRESSIVO, I.TIPO_ENTITA, I.PUNTO_DI_VISTA, I.COD_ENTITA";

        /// <summary>
        /// Typed view over one row buffer, read by index. Buffer must be assigned before any
        /// property is used, because a default instance has a null array. Copies of the struct
        /// share the same array reference.
        /// </summary>
        public struct DORSARIOReportIterProperty
        {
            #region private variable
            private object[] _buffer;
            #endregion
            #region public property on buffer
            /// <summary>
            /// A value that is null, DBNull or not numeric gives -1 instead of throwing.
            /// </summary>
            public int Banca { get { return _GetValueInt(this._buffer[0]); } set { _buffer[0] = value; } }
            public string CodPratica { get { return _GetValue(this._buffer[1]); } set { _buffer[1] = value; } }
            public int PReport { get { return _GetValueInt(this._buffer[2]); } set { _buffer[2] = value; } }
            public string TipoReport { get { return _GetValue(this._buffer[3]); } set { _buffer[3] = value; } }
            public string NomeReport { get { return _GetValue(this._buffer[4]); } set { _buffer[4] = value; } }
            public string DescrReport { get { return _GetValue(this._buffer[5]); } set { _buffer[5] = value; } }
            public string TipoEntita { get { return _GetValue(this._buffer[6]); } set { _buffer[6] = value; } }
            public string PuntoDiVista { get { return _GetValue(this._buffer[7]); } set { _buffer[7] = value; } }
            public string CodEntita { get { return _GetValue(this._buffer[8]); } set { _buffer[8] = value; } }
            public string Autorizzata { get { return _GetValue(this._buffer[9]); } set { _buffer[9] = value; } }
            public string User { get { return _GetValue(this._buffer[10]); } set { _buffer[10] = value; } }
            public string Data { get { return _GetValue(this._buffer[11]); } set { _buffer[11] = value; } }
            public string Ora { get { return _GetValue(this._buffer[12]); } set { _buffer[12] = value; } }
            public string CodFase { get { return _GetValue(this._buffer[13]); } set { _buffer[13] = value; } }
            public string DescrFase { get { return _GetValue(this._buffer[14]); } set { _buffer[14] = value; } }
            /// <summary>
            /// Index 15 (PROGRESSIVO) has no typed property and is reachable only through Buffer.
            /// </summary>
            public object[] Buffer { get { return _buffer; } set { _buffer = value; } }

            /// <summary>Formatta i dati</summary>
            public string BufferFormatted
            {
                get
                {
                    string[] txtBuffer = new string[] { DescrFase, DescrReport, CodEntita, Autorizzata, User, Data, Ora };
                    // Each text in txtBuffer is paired with the value at the same index here. For
                    // example, Autorizzata (index 3) goes with 60 and User goes with 64.
                    int[] itab = new int[] { 0, 20, 40, 60, 64, 84, 104 };
                    return NorbeNix.DORSARIOSetBuffer.GetFormattedBuffer(txtBuffer, itab, ' ', false);
                }
            }
            #endregion

            #region private function
            /// <summary>
            /// Null and DBNull both become the empty string, so callers can use ToUpper and Split
            /// without null checks.
            /// </summary>
            private string _GetValue(object pObj) { if (pObj != null && pObj != System.DBNull.Value) return pObj.ToString(); else return ""; }
            private int _GetValueInt(object pObj) { if (pObj != null && pObj != System.DBNull.Value && NorbeNix.Comune.IsNumeric(pObj.ToString())) return Convert.ToInt32(pObj.ToString()); else return -1; }
            #endregion
        }


        private DORSARIOVariazione _variazione = null;
        private DORSARIOPratica _pratica = null;
        private DORSARIOPraticaFase _fase = null;
        private DORSARIOPraticaReport _report = null;
        public string User = "";
        /// <summary>
        /// Key is "FASE|P_REPORT", for example "F01|3". The value is an ArrayList of
        /// DORSARIOReportIterProperty, one per step row of that phase and report.
        /// </summary>
        public System.Collections.Hashtable IterComplete = null;
        /// <summary>
        /// Keyed by PROGRESSIVO as a string, so the order is by string comparison: "10" sorts
        /// before "9". The values are the same list objects stored in IterComplete.
        /// </summary>
        public System.Collections.SortedList IterCompleteSorted = null;
        
        /// <summary>
        /// The phase comes from the practice through GetFase. The report stays null, so the checks
        /// do not filter by report.
        /// </summary>
        public DORSARIOPraticaIter(DORSARIOVariazione pVar, DORSARIOPratica pPratica, string pUser)
        {
            User = pUser;
            _variazione = pVar;
            _pratica = pPratica;
            _fase = _pratica.GetFase();
            _Init();
        }
        /// <summary>
        /// When the phase has no container, _pratica stays null and _Init falls back to the phase
        /// for the bank and code.
        /// </summary>
        public DORSARIOPraticaIter(DORSARIOVariazione pVar, DORSARIOPraticaFase pFase, string pUser)
        {
            User = pUser;
            _variazione = pVar;
            if (pFase._container != null) _pratica = pFase._container;
            _fase = pFase;
            _Init();
        }
        /// <summary>
        /// Either parent may be missing. In that case _Init reads the bank and practice code from
        /// the report itself.
        /// </summary>
        public DORSARIOPraticaIter(DORSARIOVariazione pVar, DORSARIOPraticaReport pReport, string pUser)
        {
            User = pUser;
            _variazione = pVar;
            if (pReport._container != null)
            {
                _fase = pReport._container;
                if (pReport._container._container != null)
                { _pratica = pReport._container._container; }
            }
            _report = pReport;
            _Init();
        }

        public bool IsItAuthorizesUser { get { return _IsAuthorizedUser(false); } }
        public TypeAuthorized AuthorizedState { get { return _Authorized(); } }
        public enum TypeAuthorized
        {
            Undefined
            , NotEvenOneAuthorizedProcess
            , AuthorizedNotComplete
            , AuthorizedNotCompleteButNotForUser
            , AuthorizedComplete
            , AuthorizedForUser
        }
        public bool AtLeastOneAuthorization { get { return _AtLeastOneAuthorized(); } }

        private void _Init()
        {
            IterComplete = new Hashtable();
            IterCompleteSorted = new SortedList();
            // Uses the practice first, then the phase, then the report. At least one of them is
            // set by each constructor.
            string pBanca = (_pratica != null ? _pratica.Banca.ToString() : (_fase != null ? _fase.Banca.ToString() : _report.Banca.ToString()));
            string pCodPratica = (_pratica != null ? _pratica.CodPratica : (_fase != null ? _fase.CodPratica : _report.CodPratica));

            SqlParameter[] sqlParams = new SqlParameter[]
            {
                new SqlParameter("@BANCA", (object)pBanca ?? DBNull.Value),
                new SqlParameter("@COD_PRATICA", (object)pCodPratica ?? DBNull.Value)
            };
            IDataReader dr = _variazione._mConnectDB.GetDataReader(_sqlIter, sqlParams);
            while (dr.Read())
            {
                DORSARIOReportIterProperty rdbio = new DORSARIOReportIterProperty();
                // GetValues fills the buffer in SELECT column order, which is the order the
                // struct's indices rely on.
                dr.GetValues(rdbio.Buffer = new object[dr.FieldCount]);
                string pFaseRepCheck = dr["FASE"].ToString() + "|" + dr["P_REPORT"].ToString();
                string pProgressivo = dr["PROGRESSIVO"].ToString();
                // Rows with the same phase and report append to one list. Because the query orders
                // by PROGRESSIVO, each group is filled in step order.
                if (IterComplete.ContainsKey(pFaseRepCheck))
                {
                    ((ArrayList)IterComplete[pFaseRepCheck]).Add(rdbio);
                    // Points this progressive at the existing group, adding a new sorted key if
                    // the group spans several progressives.
                    IterCompleteSorted[pProgressivo] = IterComplete[pFaseRepCheck];
                }
                else
                {
                    ArrayList arlst = new ArrayList();
                    arlst.Add(rdbio);
                    IterComplete.Add(pFaseRepCheck, arlst);
                    // SortedList.Add throws ArgumentException if this progressive is already a
                    // key, for example one that was set for another phase and report group.
                    IterCompleteSorted.Add(pProgressivo, arlst);
                }
            }
            dr.Close();
            dr.Dispose();
            dr = null;
        }

        /// <summary>
        /// Ignores the current phase and report. Returns true at the first group whose rows all
        /// have Autorizzata "S", compared trimmed and case-insensitively. Every stored list holds
        /// at least one row, so no group is trivially authorized.
        /// </summary>
        private bool _AtLeastOneAuthorized() 
        {
            foreach (DictionaryEntry de in IterComplete)
            {
                bool allAuth = true;
                foreach (DORSARIOReportIterProperty rdbio in (ArrayList)de.Value)
                {
                    if (rdbio.Autorizzata.ToUpper().Trim() != "S")
                    { allAuth = false; break; }
                }
                if (allAuth) return allAuth;
            }
            return false;
        }
        private TypeAuthorized _Authorized()
        {
            // Stays NotEvenOneAuthorizedProcess when no group passes the filters. Each qualifying
            // group overwrites the result, so with several groups the last one in Hashtable
            // enumeration order decides.
            TypeAuthorized toReturn = TypeAuthorized.NotEvenOneAuthorizedProcess;
            foreach (DictionaryEntry de in IterComplete)
            {
                if(_fase == null || de.Key.ToString().Split('|')[0] == _fase.CodFase)
                {
                    ArrayList arToCheck = null;
                    foreach (DORSARIOReportIterProperty rdbio in (ArrayList)de.Value)
                    {
                        // When a report is set, a group with a different P_REPORT skips all its
                        // rows. arToCheck then stays null and the result is left unchanged.
                        if (_report != null && _report.PReport.ToString() != de.Key.ToString().Split('|')[1]) { continue; }
                        if(arToCheck == null) arToCheck = new ArrayList();
                        if (rdbio.Autorizzata.ToUpper().Trim() != "S")
                             arToCheck.Add(rdbio.CodEntita.Split(':')[0]);
                    }
                    if (arToCheck != null)
                    {
                        // Example: three rows all marked "S" give an empty list, which yields
                        // AuthorizedComplete.
                        if (arToCheck.Count == 0) 
                        { 
                            toReturn = TypeAuthorized.AuthorizedComplete; 
                        }
                        else
                        { 
                            toReturn = TypeAuthorized.AuthorizedNotComplete;
                            // Example: three rows, one not "S", give AuthorizedNotComplete. This
                            // becomes AuthorizedForUser when the user check over the unconfirmed
                            // rows returns false.
                            if (!_IsAuthorizedUser(true)) toReturn = TypeAuthorized.AuthorizedForUser;
                        }
                    }
                }
            }
            return toReturn;
        }

        /// <summary>
        /// With pSkipAlreadyConfirmed true, only steps not yet marked "S" are considered. Returns
        /// true as soon as any permission structure for a step's entity type and point of view
        /// contains that step's entity code.
        /// </summary>
        private bool _IsAuthorizedUser(bool pSkipAlreadyConfirmed)
        {
            Hashtable htPerms = new Hashtable();
            Hashtable htElementi = new Hashtable();
            DORSARIOPermission.DORSARIOWebPermission oPerm = null;
            // The permission object is built from the V12 factory in a V12 context, otherwise from
            // the property bag. It is disposed by the using block below.
            if (V12CommonHelper._IsV12Context) oPerm = V12CommonHelper.WebPermissionFactory(_variazione.V12BaseHelper, null, null, null);
            else oPerm = new DORSARIOPermission.DORSARIOWebPermission(_variazione._mPropertyBag);
            using (oPerm)
            {
                foreach (DictionaryEntry de in IterComplete)
                {
                    if (_fase == null || de.Key.ToString().Split('|')[0] == _fase.CodFase)
                    {
                        foreach (DORSARIOReportIterProperty rdbio in (ArrayList)de.Value)
                        {
                            if (_report != null && _report.PReport.ToString() != de.Key.ToString().Split('|')[1]) continue;
                            if (pSkipAlreadyConfirmed && rdbio.Autorizzata.ToUpper().Trim() == "S") { continue; }
                            // Steps are grouped by entity type and point of view, for example
                            // "T1|P2". Permissions are fetched once per pair and entity codes are
                            // gathered per pair.
                            string pKeyCheck = rdbio.TipoEntita + "|" + rdbio.PuntoDiVista;
                            // Caches the result so repeated pairs do not call
                            // GetUserParamPermission again. The installation comes from the
                            // property bag and the bank from the row.
                            if (!htPerms.ContainsKey(pKeyCheck))
                                htPerms[pKeyCheck] = oPerm.GetUserParamPermission(User, _variazione._mPropertyBag[_variazione._mPropertyBag.INSTALLAZIONE].ToString(), rdbio.Banca.ToString(), rdbio.TipoEntita, rdbio.PuntoDiVista, true);
                            if (htElementi.ContainsKey(pKeyCheck))
                                ((ArrayList)htElementi[pKeyCheck]).Add(rdbio.CodEntita.Split(':')[0]);
                            else
                            {
                                // The code is the part before ':' of "code:description", as built
                                // by the query.
                                ArrayList alelm = new ArrayList(); alelm.Add(rdbio.CodEntita.Split(':')[0]);
                                htElementi[pKeyCheck] = alelm;
                            }
                        }
                    }
                }
            }
            // Runs on the cached results after oPerm is disposed. Each pair in htPerms has a
            // matching entry in htElementi, because both are filled in the same step.
            foreach (DictionaryEntry de in htPerms)
            {
                ArrayList arlstElm = (ArrayList)htElementi[de.Key.ToString()];
                foreach (DORSARIOStructManager.DORSARIOStrutture rdbs in (ArrayList)de.Value)
                {
                    foreach (string elm in arlstElm)
                        if (rdbs.Elementi.ContainsKey(elm)) return true;
                }
            }
            return false;
        }
    }
}

/*
 * Two fixed-width record layouts for "DF" detail lines: one for the RU and SU tracks, one for SV.
 * Each struct keeps its field values in a string array whose positions match both its property
 * indexes and its static _fieldList. It also keeps an array of start offsets that it passes to
 * DORSARIOSetBuffer when a line is read or formatted. TRK must be set before Buffer is assigned,
 * because the TRK setter chooses the offset table the Buffer setter uses. Named get and set calls
 * find their position through _fieldList, so reordering the list without the properties would
 * misroute values.
 */
using System.Collections.Generic;

namespace NorbeNix.DORSARIONetService01
{
	public partial class DORSARIOPratica
	{
		#region Public services
		/// <summary>
		/// Questa struttura riporta le informazioni di DETTAGLIO relative ai DATI RED EDITABILI (tracciato "RUSU") che devono essere scritte
		/// all'interno della tavola UDV
		/// </summary>
		public struct TrkRUSU_DF
		{
			/// <summary>
			/// Offsets used only for track "RU". The repeated 92s give CAMPO_R1 and CAMPO_R2 zero
			/// width: 92-92 = 0. COD_DATO therefore starts at 92 and takes 96-92 = 4 characters.
			/// </summary>
			static int[] _tracing1 = { 0, 5, 7, 12, 22, 25, 31, 41, 42, 52,
											   62, 72, 82, 92, 92, 92, 96, 102 };

			/// <summary>
			/// Offsets for every other track. Here CAMPO_R1 and CAMPO_R2 each take 10 characters
			/// (92–102 and 102–112), which pushes COD_DATO to 112 and PERIODO_RIF to 116.
			/// </summary>
			static int[] _tracing2 = { 0, 5, 7, 12, 22, 25, 31, 41, 42, 52,
											   62, 72, 82, 92, 102, 112, 116, 122 };


			/// <summary>
			/// In a default-constructed struct these fields are null. Any property access before
			/// Buffer is assigned throws NullReferenceException, and so does assigning Buffer
			/// before TRK.
			/// </summary>
			int[] _tracing;
			string[] _buffer;
			string _trk;

			public string Banca
			{
				get { return _buffer[0]; }
				set { _buffer[0] = value; }
			}
			public string CodProvn
			{
				get { return _buffer[1]; }
				set { _buffer[1] = value; }
			}
			public string CodUo
			{
				get { return _buffer[2]; }
				set { _buffer[2] = value; }
			}
			public string Conto
			{
				get { return _buffer[3]; }
				set { _buffer[3] = value; }
			}
			public string CodDivisa
			{
				get { return _buffer[4]; }
				set { _buffer[4] = value; }
			}
			public string TipoOperazione
			{
				get { return _buffer[5]; }
				set { _buffer[5] = value; }
			}
			public string Segmento
			{
				get { return _buffer[6]; }
				set { _buffer[6] = value; }
			}
			public string NumBudget
			{
				get { return _buffer[7]; }
				set { _buffer[7] = value; }
			}
			public string PtfCliente
			{
				get { return _buffer[8]; }
				set { _buffer[8] = value; }
			}
			public string PtfClienteOld
			{
				get { return _buffer[9]; }
				set { _buffer[9] = value; }
			}
			public string Gestore
			{
				get { return _buffer[10]; }
				set { _buffer[10] = value; }
			}
			public string CampoN1
			{
				get { return _buffer[11]; }
				set { _buffer[11] = value; }
			}
			public string CampoN2
			{
				get { return _buffer[12]; }
				set { _buffer[12] = value; }
			}

			public string CampoR1
			{
				get { return _buffer[13]; }
				set { _buffer[13] = value; }
			}

			public string CampoR2
			{
				get { return _buffer[14]; }
				set { _buffer[14] = value; }
			}

			public string CodDato
			{
				get { return _buffer[15]; }
				set { _buffer[15] = value; }
			}
			public string PeriodoRif
			{
				get { return _buffer[16]; }
				set { _buffer[16] = value; }
			}
			public string Valore
			{
				get { return _buffer[17]; }
				set { _buffer[17] = value; }
			}

			/// <summary>
			/// Position in this list is the buffer index and the offset index. For example, "CONTO"
			/// is at 3, matching Conto's _buffer[3].
			/// </summary>
			static List<string> _fieldList = new List<string>(new string[] { "BANCA","COD_PROVN_DATI_RED","COD_UO"
					,"CONTO","COD_DIVISA","TIPO_OPERAZIONE","SEGMENTO","NUM_BUDGET","PTF_CLIENTE"
					,"PTF_CLIENTE_OLD","GESTORE","CAMPO_N1","CAMPO_N2","CAMPO_R1","CAMPO_R2","COD_DATO"
					,"PERIODO_RIF","VALORE" });

			/// <summary>
			/// The width is the next offset minus this one. For example, CONTO on a non-RU track
			/// gives 22-12 = 10, and PERIODO_RIF on RU gives 102-96 = 6. An unknown name makes
			/// IndexOf return -1, so _tracing[-1] throws IndexOutOfRangeException.
			/// </summary>
			public static int GetFieldLength(string pFieldName, string pTrk)
			{
				int[] _tracing = _tracing2;
				if (pTrk == "RU")
					_tracing = _tracing1;
				int i = _fieldList.IndexOf(pFieldName);
				// VALORE, the last field, has no end offset: it is the 24 characters of the signed
				// amount (sign, 15 digits, dot, 7 decimals).
				return i + 1 < _tracing.Length ? _tracing[i + 1] - _tracing[i] : 24;
			}


			public string GetFieldValueByName(string FieldName)
			{
				return NorbeNix.DORSARIOSetBuffer.GetFieldValueByName(_buffer, _fieldList, FieldName);
			}
			public void SetFieldValueByName(string FieldName, string newValue)
			{
				NorbeNix.DORSARIOSetBuffer.SetFieldValueByName(_buffer, _fieldList, FieldName, newValue);
			}

			/// <summary>
			/// Only the exact value "RU" selects the RU offsets. "SU", null or anything else falls
			/// to the wider layout.
			/// </summary>
			public string TRK
			{
				get { return _trk; }
				set
				{
					if (value == "RU")
						_tracing = _tracing1;
					else
						_tracing = _tracing2;
					_trk = value;
				}
			}

			/// <summary>
			/// The getter joins the values through Make without the offsets and prefixes the track
			/// code and "DF". The setter depends on _tracing already chosen by TRK.
			/// </summary>
			public string Buffer
			{
				get { return _trk + "DF" + NorbeNix.DORSARIOSetBuffer.Make(_buffer); }
				set { _buffer = NorbeNix.DORSARIOSetBuffer.Init(value, _tracing); }
			}

			/// <summary>
			/// Same prefix as Buffer, but the offsets are passed so each value can be laid out at
			/// its fixed width.
			/// </summary>
			public string BufferFormatted
			{
				get { return _trk + "DF" + NorbeNix.DORSARIOSetBuffer.GetFormattedBuffer(_buffer, _tracing); }
			}
		}
		/// <summary>
		/// Questa struttura riporta le informazioni di dettaglio relative ai VALORI DEFINITIVI (tracciato "RUSU") che devono essere visualizzati nella Maschera dei
		/// Dati definitivi del budget. Se esistono variazioni, queste ultime vengono riportate dal corrispondente spazio.
		/// </summary>
		public struct TrkSV_DF
		{
			/// <summary>
			/// A single table of 20 offsets for 20 fields. It adds CANALE (31–35, 4 characters) and
			/// PRODOTTO_COMM (35–45, 10 characters) before SEGMENTO.
			/// </summary>
			static int[] _tracing1 = { 0, 5, 7, 12, 22, 25, 31, 35, 45, 55, 56, 
										66, 76, 86, 96, 106, 116, 126, 130, 136};

			int[] _tracing;
			string[] _buffer;
			string _trk;

			public string Banca
			{
				get { return _buffer[0]; }
				set { _buffer[0] = value; }
			}
			public string CodProvn
			{
				get { return _buffer[1]; }
				set { _buffer[1] = value; }
			}
			public string CodUo
			{
				get { return _buffer[2]; }
				set { _buffer[2] = value; }
			}
			public string Conto
			{
				get { return _buffer[3]; }
				set { _buffer[3] = value; }
			}
			public string CodDivisa
			{
				get { return _buffer[4]; }
				set { _buffer[4] = value; }
			}
			public string TipoOperazione
			{
				get { return _buffer[5]; }
				set { _buffer[5] = value; }
			}
			public string Canale
			{
				get { return _buffer[6]; }
				set { _buffer[6] = value; }
			}
			public string ProdottoCommerciale
			{
				get { return _buffer[7]; }
				set { _buffer[7] = value; }
			}
			public string Segmento
			{
				get { return _buffer[8]; }
				set { _buffer[8] = value; }
			}
			public string NumBudget
			{
				get { return _buffer[9]; }
				set { _buffer[9] = value; }
			}
			public string PtfCliente
			{
				get { return _buffer[10]; }
				set { _buffer[10] = value; }
			}
			public string PtfClienteOld
			{
				get { return _buffer[11]; }
				set { _buffer[11] = value; }
			}
			public string Gestore
			{
				get { return _buffer[12]; }
				set { _buffer[12] = value; }
			}
			public string CampoN1
			{
				get { return _buffer[13]; }
				set { _buffer[13] = value; }
			}
			public string CampoN2
			{
				get { return _buffer[14]; }
				set { _buffer[14] = value; }
			}

			public string CampoR1
			{
				get { return _buffer[15]; }
				set { _buffer[15] = value; }
			}

			public string CampoR2
			{
				get { return _buffer[16]; }
				set { _buffer[16] = value; }
			}


			public string CodDato
			{
				get { return _buffer[17]; }
				set { _buffer[17] = value; }
			}
			public string PeriodoRif
			{
				get { return _buffer[18]; }
				set { _buffer[18] = value; }
			}
			public string Valore
			{
				get { return _buffer[19]; }
				set { _buffer[19] = value; }
			}

			static List<string> _fieldList = new List<string>(new string[]{"BANCA","COD_PROVN_DATI_RED","COD_UO"
					,"CONTO","COD_DIVISA","TIPO_OPERAZIONE","CANALE","PRODOTTO_COMM","SEGMENTO"
					,"NUM_BUDGET","PTF_CLIENTE","PTF_CLIENTE_OLD","GESTORE","CAMPO_N1","CAMPO_N2"
					,"CAMPO_R1","CAMPO_R2","COD_DATO","PERIODO_RIF","VALORE"});

			/// <summary>
			/// pTrk is not read, so the SV offsets are always used. For example, CAMPO_R2 at index
			/// 16 gives 126-116 = 10.
			/// </summary>
			public static int GetFieldLength(string pFieldName, string pTrk)
			{
				int[] _tracing = _tracing1;
				int i = _fieldList.IndexOf(pFieldName);
				// VALORE, the last field, has no end offset: it is the 24 characters of the signed
				// amount.
				return i + 1 < _tracing.Length ? _tracing[i + 1] - _tracing[i] : 24;
			}
			public string GetFieldValueByName(string FieldName)
			{
				return NorbeNix.DORSARIOSetBuffer.GetFieldValueByName(_buffer, _fieldList, FieldName);
			}
			public void SetFieldValueByName(string FieldName, string newValue)
			{
				NorbeNix.DORSARIOSetBuffer.SetFieldValueByName(_buffer, _fieldList, FieldName, newValue);
			}
			/// <summary>
			/// Whatever value is given, this sets the same single offset table. Setting TRK is
			/// still what makes _tracing non-null before Buffer is assigned.
			/// </summary>
			public string TRK
			{
				get { return _trk; }
				set
				{
					_tracing = _tracing1;
					_trk = value;
				}
			}

			public string Buffer
			{
				get { return _trk + "DF" + NorbeNix.DORSARIOSetBuffer.Make(_buffer); }
				set { _buffer = NorbeNix.DORSARIOSetBuffer.Init(value, _tracing); }
			}

			public string BufferFormatted
			{
				get { return _trk + "DF" + NorbeNix.DORSARIOSetBuffer.GetFormattedBuffer(_buffer, _tracing); }
			}
		}

		#endregion Public services
	}
}

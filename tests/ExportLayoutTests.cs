/*
 * These tests check the fixed-width lines built from RU, SU and SV records. Each field is padded
 * with trailing spaces or cut to its width and placed in its track's order. For RU and SU, the
 * only difference is whether CAMPO_R1 and CAMPO_R2 take space. The signed amount always takes 24
 * characters.
 */
using Xunit;

namespace NorbeNix.DORSARIONetService01.Tests
{
    public class ExportLayoutTests
    {
        /// <summary>
        /// The fields are chosen to hit each case. COD_UO "12" is padded to "12   ", SEGMENTO
        /// "SEGMENTO-TROPPO-LUNGO" is cut to its first ten characters "SEGMENTO-T", and GESTORE
        /// "G1" is padded to ten. The layout comes only from the TRK code passed in, so the same
        /// values give both the RU and the SU line.
        /// </summary>
        private static DORSARIOPratica.TrkRUSU_DF _Record(string pTrk)
        {
            DORSARIOPratica.TrkRUSU_DF trk = new DORSARIOPratica.TrkRUSU_DF();
            trk.TRK = pTrk;
            trk.Buffer = "";
            trk.Banca = "00001";
            trk.CodProvn = "AB";
            trk.CodUo = "12";
            trk.Conto = "1234567890";
            trk.CodDivisa = "EUR";
            trk.TipoOperazione = "000001";
            trk.Segmento = "SEGMENTO-TROPPO-LUNGO";
            trk.NumBudget = "1";
            trk.PtfCliente = "P000000001";
            trk.PtfClienteOld = "0000000000";
            trk.Gestore = "G1";
            trk.CampoN1 = "0000000000";
            trk.CampoN2 = "0000000000";
            trk.CampoR1 = "R1";
            trk.CampoR2 = "R2";
            trk.CodDato = "D001";
            trk.PeriodoRif = "202612";
            // This amount is 24 characters long: the sign, fifteen integer digits, the point and
            // seven decimals (1 + 15 + 1 + 7 = 24). So it fills the VALORE field exactly, with no
            // padding or cut.
            trk.Valore = "+000000000001234.5000000";
            return trk;
        }

        [Fact]
        public void RuSuAndSvLinesFollowTheirOffsets()
        {
            // RU: CAMPO_R1 and CAMPO_R2 have no width; short fields are padded, long ones cut.
            Assert.Equal("RUDF" + "00001" + "AB" + "12   " + "1234567890" + "EUR" + "000001" + "SEGMENTO-T" + "1"
                + "P000000001" + "0000000000" + "G1        " + "0000000000" + "0000000000" + "D001" + "202612"
                + "+000000000001234.5000000", _Record("RU").BufferFormatted);

            // SU: the same record with CAMPO_R1 and CAMPO_R2 ten characters wide.
            Assert.Equal("SUDF" + "00001" + "AB" + "12   " + "1234567890" + "EUR" + "000001" + "SEGMENTO-T" + "1"
                + "P000000001" + "0000000000" + "G1        " + "0000000000" + "0000000000" + "R1        " + "R2        "
                + "D001" + "202612" + "+000000000001234.5000000", _Record("SU").BufferFormatted);

            // SV: CANALE and PRODOTTO_COMM come after TIPO_OPERAZIONE, the budget number is ten wide.
            DORSARIOPratica.TrkSV_DF sv = new DORSARIOPratica.TrkSV_DF();
            // The SV record is filled by column name through SetFieldValueByName rather than by
            // property. The expected line therefore also shows that each name lands on its own
            // field, for example CANALE "C1" padded to four and PRODOTTO_COMM "PROD" padded to
            // ten.
            sv.TRK = "SV";
            sv.Buffer = "";
            foreach (string[] field in new[] {
                new[] { "BANCA", "00001" }, new[] { "COD_PROVN_DATI_RED", "AB" }, new[] { "COD_UO", "00012" },
                new[] { "CONTO", "1234567890" }, new[] { "COD_DIVISA", "EUR" }, new[] { "TIPO_OPERAZIONE", "000001" },
                new[] { "CANALE", "C1" }, new[] { "PRODOTTO_COMM", "PROD" }, new[] { "SEGMENTO", "0000000000" },
                new[] { "NUM_BUDGET", "1" }, new[] { "PTF_CLIENTE", "P000000001" }, new[] { "PTF_CLIENTE_OLD", "0000000000" },
                new[] { "GESTORE", "0000000000" }, new[] { "CAMPO_N1", "0000000000" }, new[] { "CAMPO_N2", "0000000000" },
                new[] { "CAMPO_R1", "0000000000" }, new[] { "CAMPO_R2", "0000000000" }, new[] { "COD_DATO", "D001" },
                new[] { "PERIODO_RIF", "202612" }, new[] { "VALORE", "-000000000000010.0000000" } })
                sv.SetFieldValueByName(field[0], field[1]);
            Assert.Equal("SVDF" + "00001" + "AB" + "00012" + "1234567890" + "EUR" + "000001" + "C1  " + "PROD      "
                + "0000000000" + "1" + "P000000001" + "0000000000" + "0000000000" + "0000000000" + "0000000000"
                + "0000000000" + "0000000000" + "D001" + "202612" + "-000000000000010.0000000", sv.BufferFormatted);

            // VALORE has no end offset: it is the 24 characters of the signed amount.
            Assert.Equal(24, DORSARIOPratica.TrkRUSU_DF.GetFieldLength("VALORE", "RU"));
            // GetFieldLength is static and takes the field name and the track code, so the width
            // can be read without building a record.
            Assert.Equal(24, DORSARIOPratica.TrkRUSU_DF.GetFieldLength("VALORE", "SU"));
            Assert.Equal(24, DORSARIOPratica.TrkSV_DF.GetFieldLength("VALORE", "SV"));
        }
    }
}

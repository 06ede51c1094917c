/*
 * Exercises the variations service, the options and the property-bag key lookups against a fresh
 * TestDatabase per test, so no test sees another's rows. Each fact seeds rows with Execute, Option
 * or Config, calls the code under test, then reads the stored result back with Column or compares
 * the returned values.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace NorbeNix.DORSARIONetService01.Tests
{
    public class DataTests
    {
        /// <summary>
        /// Builds the service on the database's own property bag, with null as the second argument
        /// and a logger that writes into the database's folder.
        /// </summary>
        private static DORSARIOVariazione _Variazione(TestDatabase pDb)
        {
            return new DORSARIOVariazione(pDb.Bag(), null, new DORSARIOLogger.DORSARIODiaWriter(pDb.Folder));
        }

        [Fact]
        public void NewNumbersAreHandedOutPerBank()
        {
            using (TestDatabase db = new TestDatabase())
            using (DORSARIOVariazione var = _Variazione(db))
            {
                // Numbers come back as ten digits and are counted per bank: bank 1 gets 1 then 2,
                // while bank 2 still starts at 1.
                Assert.Equal("0000000001", var.GetNewNumPratica("1"));
                Assert.Equal("0000000002", var.GetNewNumPratica("1"));
                Assert.Equal("0000000001", var.GetNewNumPratica("2"));
                // A number already taken is refused, and the pratica that holds it stays.
                db.Execute("INSERT INTO VWAPRT (BANCA, COD_PRATICA, TIPOLOGIA, STATO_PRATICA) VALUES (2, '0000000002', 'M', '7')");
                // The seeded row already holds bank 2's next number, 0000000002, so NuovaPratica
                // must throw with a message naming the VWAPRT insert.
                Assert.Contains("inserimento VWAPRT", Assert.Throws<Exception>(() => var.NuovaPratica("2", "Prova", "A", "AUTO", "202612", new Hashtable(), "OPERATORE")).Message);
                // The state '7' read back shows the failed insert left the existing pratica
                // unchanged.
                Assert.Equal("7", db.Column("SELECT STATO_PRATICA FROM VWAPRT"));
            }
        }

        [Fact]
        public void LookUpsReadTheDefinitionRows()
        {
            using (TestDatabase db = new TestDatabase())
            using (DORSARIOVariazione var = _Variazione(db))
            {
                Assert.Equal(new ArrayList { "A;AUTO;Variazione automatica" }, var.ElencoModalita("ADMIN", "A", "1"));
                // A profile with no modalities gives an empty list rather than an error.
                Assert.Empty(var.ElencoModalita("NESSUNO", "A", "1"));

                Assert.Equal("Da esportare", var.DecodeStati("P", 7));
                // With the extra true argument the decoded text is prefixed by its code, as "7 -
                // Da esportare"; an unknown code such as 42 decodes to "".
                Assert.Equal("7 - Da esportare", var.DecodeStati("P", 7, true));
                Assert.Equal("", var.DecodeStati("P", 42));

                Assert.Equal(18, var.GetErrorDecode("VWASTATI").Rows.Count);
                Assert.Throws<Exception>(() => var.GetErrorDecode("NON_ESISTE"));

                Hashtable abil = var.GetReportAbil("ADMIN");
                // SortedList orders the Hashtable's keys, so the comparison does not rest on
                // Hashtable enumeration order.
                Assert.Equal(new[] { "UCALCOLO", "USCHEDA", "UVALIDA" }, new SortedList(abil).Keys.Cast<string>());
            }
        }

        [Fact]
        public void AggiornaStatoPraticaWritesStateUserAndDate()
        {
            using (TestDatabase db = new TestDatabase())
            using (DORSARIOVariazione var = _Variazione(db))
            {
                db.Execute("INSERT INTO VWAPRT (BANCA, COD_PRATICA, TIPOLOGIA, STATO_PRATICA) VALUES (1, '0000000009', 'M', '1')");

                Assert.True(var.AggiornaStatoPratica("1", "0000000009", DORSARIOVariazione.StatiPratica.DaAutorizzare, "OPERATORE"));
                Assert.Equal("4,OPERATORE," + DateTime.Now.ToString("yyyyMMdd"),
                    db.Column("SELECT STATO_PRATICA + ',' + UID_AGGIORNAMENTO + ',' + DATA_AGGIORNAMENTO FROM VWAPRT"));

                // An export stamps the export user and date instead.
                Assert.True(var.AggiornaStatoPratica("1", "0000000009", DORSARIOVariazione.StatiPratica.Esportata, "BATCH"));
                // After the export UID_AGGIORNAMENTO still holds OPERATORE from the earlier
                // update, while BATCH lands in UID_ESPORTAZIONE.
                Assert.Equal("6,OPERATORE,BATCH", db.Column("SELECT STATO_PRATICA + ',' + UID_AGGIORNAMENTO + ',' + UID_ESPORTAZIONE FROM VWAPRT"));
            }
        }

        [Fact]
        public void OptionsAndKeysFallBack()
        {
            using (TestDatabase db = new TestDatabase())
            {
                db.Option("B", "1", "VARIAZIONI_BUDGET", "MAIL_NEWPRT_TO", "uno@localhost");
                db.Config("VARIAZIONIDBSTRING_2", "Data Source=due.db");
                db.Config("VARIAZIONIDBSTRING_2_U", "Data Source=due-u.db");
                PropertyBag bag = db.Bag();
                WOption opt = new WOption(bag);

                Assert.Equal("uno@localhost", opt.GetOption(opt.TIPO_BANCA, "1", opt.OPTION_VARIAZIONI_BUDGET, "MAIL_NEWPRT_TO", "x"));
                // Bank 2 has no MAIL_NEWPRT_TO option, so the given default "x" comes back; with
                // no default the result is null and ExistOption is false.
                Assert.Equal("x", opt.GetOption(opt.TIPO_BANCA, "2", opt.OPTION_VARIAZIONI_BUDGET, "MAIL_NEWPRT_TO", "x"));
                Assert.Null(opt.GetOption(opt.TIPO_BANCA, "2", opt.OPTION_VARIAZIONI_BUDGET, "MAIL_NEWPRT_TO"));
                Assert.False(opt.ExistOption(opt.TIPO_BANCA, "2", opt.OPTION_VARIAZIONI_BUDGET, "MAIL_NEWPRT_TO"));

                // A bank without its own key gets the plain one; a bank and class key wins over the bank key.
                Assert.Equal(db.ConnString, bag.GetSpecificKey(bag.VARIAZIONIDBSTRING, new PBSKConnectionString("0001", "U")));
                // The plain key serves bank 1, which has no key of its own. "0002" with class N
                // finds no bank-and-class key and falls back to VARIAZIONIDBSTRING_2, so the
                // leading zeros do not stop the match. The bank "2" with class U picks
                // VARIAZIONIDBSTRING_2_U.
                Assert.Equal("Data Source=due.db", bag.GetSpecificKey(bag.VARIAZIONIDBSTRING, new PBSKConnectionString("0002", "N")));
                Assert.Equal("Data Source=due-u.db", bag.GetSpecificKey(bag.VARIAZIONIDBSTRING, new PBSKConnectionString("2", "U", null)));
                // A key that is set nowhere reads as null instead of throwing.
                Assert.Null(bag["NON_CONFIGURATA"]);
            }
        }
    }
}

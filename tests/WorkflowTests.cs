using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace NorbeNix.DORSARIONetService01.Tests
{
    public class WorkflowTests
    {
        /// <summary>Waits until the query gives the expected value, for at most 20 seconds; the last value read.</summary>
        internal static string WaitFor(TestDatabase pDb, string pSql, string pExpected)
        {
            Stopwatch watch = Stopwatch.StartNew();
            string value;
            while ((value = pDb.Column(pSql)) != pExpected && watch.ElapsedMilliseconds < 20000)
                Thread.Sleep(50);
            return value;
        }

        [Fact]
        public void AnAutomaticPraticaRunsBothPhasesToTheEnd()
        {
            using (TestDatabase db = new TestDatabase())
            {
                DORSARIOVariazione var = new DORSARIOVariazione(db.Bag(), null, new DORSARIOLogger.DORSARIODiaWriter(db.Folder));
                Hashtable pars = new Hashtable { { "PTFCED", "P000000001\u0002Uno" }, { "PTFRIC", "P000000002\u0002Due" }, { "NDG", "0000000000000001\u0002ROSSI" } };
                DORSARIOPratica prt = var.NuovaPratica("1", "Prova", "A", "AUTO", "202612", pars, "OPERATORE");

                Assert.Equal("0000000001", prt.CodPratica);
                Assert.Equal("7", WaitFor(db, "SELECT STATO_PRATICA FROM VWAPRT", "7"));
                // Each report went to be run, ran and ended, the second only after the first.
                Assert.Equal("1:0,1:1,1:2,2:0,2:1,2:2", WaitFor(db, "SELECT CAST(P_REPORT AS VARCHAR(5)) + ':' + CAST(STATO_PROCESSO AS VARCHAR(5)) FROM VWAStatoProcessi ORDER BY COUNTER", "1:0,1:1,1:2,2:0,2:1,2:2"));
            }
        }
    }
}

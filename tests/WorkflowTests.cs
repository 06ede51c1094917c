using System;
using System.Collections;
using System.Threading;
using Xunit;

namespace NorbeNix.DORSARIONetService01.Tests
{
    public class WorkflowTests
    {
        [Fact]
        public void AnAutomaticPraticaRunsBothPhasesToTheEnd()
        {
            using (TestDatabase db = new TestDatabase())
            {
                DORSARIOVariazione var = new DORSARIOVariazione(db.Bag(), null, new DORSARIOLogger.DORSARIODiaWriter(db.Folder));
                Hashtable pars = new Hashtable { { "PTFCED", "P000000001\u0002Uno" }, { "PTFRIC", "P000000002\u0002Due" }, { "NDG", "0000000000000001\u0002ROSSI" } };
                DORSARIOPratica prt = var.NuovaPratica("1", "Prova", "A", "AUTO", "202612", pars, "OPERATORE");
                Thread.Sleep(3000);
                Console.WriteLine(prt.CodPratica + " " + db.Value("SELECT STATO_PRATICA FROM VWAPRT"));
                Console.WriteLine(System.IO.File.ReadAllText(System.IO.Path.Combine(db.Folder, "DORSARIO.log")));
            }
        }
    }
}

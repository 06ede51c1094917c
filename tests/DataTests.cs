using System;
using System.Collections;
using Xunit;

namespace NorbeNix.DORSARIONetService01.Tests
{
    public class DataTests
    {
        [Fact]
        public void NewNumbersAreHandedOutPerBank()
        {
            using (TestDatabase db = new TestDatabase())
            using (DORSARIOVariazione var = new DORSARIOVariazione(db.Bag(), null, new DORSARIOLogger.DORSARIODiaWriter(db.Folder)))
            {
                Assert.Equal("0000000001", var.GetNewNumPratica("1"));
                Assert.Equal("0000000002", var.GetNewNumPratica("1"));
                Assert.Equal("0000000001", var.GetNewNumPratica("2"));
            }
        }
    }
}

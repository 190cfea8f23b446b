using System;
using Xunit;
using BelraBex;

namespace BelraBex.Tests
{
    public class DepositLedgerTests
    {
        [Fact]
        public void FormatsInEnUs()
        {
            Assert.Equal("1,234.50", DayEndAnalysisClass.formatStringForDayEnd(1234.5m));
        }
    }
}

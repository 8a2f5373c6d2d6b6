using System;
using SQLBackupMaster.Common.Utility;
using Xunit;

namespace SQLBackupMaster.Tests.Common
{
    public class LanguageUtilsTests
    {
        [Fact]
        public void InvokeWithRetryStopsAtTheFirstSuccessAndRethrowsTheLastFailure()
        {
            int calls = 0;
            LanguageUtils.InvokeWithRetry(() => { if (++calls < 3) throw new InvalidOperationException(); }, 4, 1);
            Assert.Equal(3, calls);

            calls = 0;
            Assert.Throws<InvalidOperationException>(() => LanguageUtils.InvokeWithRetry(() => { calls++; throw new InvalidOperationException(); }, 4, 1));
            Assert.Equal(4, calls);
        }

        [Fact]
        public void IgnoreErrorsGivesTheDefaultOnlyWhenTheCallThrows()
        {
            Assert.Equal(5, LanguageUtils.IgnoreErrors(() => 5, -1));
            Assert.Equal(-1, LanguageUtils.IgnoreErrors<int>(() => throw new InvalidOperationException(), -1));
        }
    }
}

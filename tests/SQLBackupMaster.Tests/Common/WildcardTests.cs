using SQLBackupMaster.Common.Utility;
using Xunit;

namespace SQLBackupMaster.Tests.Common
{
    public class WildcardTests
    {
        [Theory]
        [InlineData("tmp*", "TMP_2024", true)]
        [InlineData("tmp*", "mytmp", false)]
        [InlineData("db?", "db1", true)]
        [InlineData("db?", "db12", false)]
        [InlineData("a.b", "axb", false)]
        public void ExcludedDatabasePatternsMatchWholeNamesIgnoringCase(string pattern, string name, bool expected)
        {
            Assert.Equal(expected, Wildcard.Matches(pattern, name, true));
        }
    }
}

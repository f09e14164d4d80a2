using Clarity.SysUtils;
using Xunit;

namespace Clarity.Tests
{
    public class SysUtilsTests
    {
        // The legacy hash keys artifact folders and database rows by name, so it must give the
        // values that .NET Framework's 64-bit string hash gave, on any runtime.
        [Fact]
        public void LegacyHashCodeGivesTheFrameworkValues()
        {
            Assert.Equal(371857150, StringMethods.GetLegacyHashCode(""));
            Assert.Equal(372029373, StringMethods.GetLegacyHashCode("a"));
            Assert.NotEqual(StringMethods.GetLegacyHashCode("ab"), StringMethods.GetLegacyHashCode("ba"));
        }
    }
}

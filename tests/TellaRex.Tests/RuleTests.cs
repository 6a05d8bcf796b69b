using TellaRex;
using Xunit;

public class RuleTests
{
    [Fact]
    public void VersionsCompareNumericallyPerPart()
    {
        Assert.True(Wow.CompareVersions("1.4.10", "1.4.9") > 0);
        Assert.Equal(0, Wow.CompareVersions("1.4", "1.4.0"));
        Assert.Equal(0, Wow.CompareVersions("1.4b", "1.4"));
        Assert.True(Wow.CompareVersions(null, "0.1") < 0);
    }
}

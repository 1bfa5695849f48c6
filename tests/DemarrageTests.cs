namespace ZalriTix.Tests;

public class DemarrageTests
{
    [Fact]
    public void LeProgrammeSeCharge()
    {
        Assert.NotNull(typeof(ZalriTix.Commun.AffichagePropre).Assembly);
    }
}

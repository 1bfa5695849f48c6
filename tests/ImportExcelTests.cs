using ZalriTix.Commun;

namespace ZalriTix.Tests;

public class ImportExcelTests
{
    [Theory]
    [InlineData("1 234,56")]
    [InlineData("1\u00A0234,56 €")]
    [InlineData("1\u202F234,56")]
    public void MontantLuQuelQueSoitLEspaceDesMilliers(string texte)
    {
        Assert.Equal(1234.56m, ImportExcel.Montant(texte));
    }
}

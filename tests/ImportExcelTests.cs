/*
 * Checks that Montant reads a no-break thousands space, a decimal comma and a euro sign.
 */
using ZalriTix.Commun;

namespace ZalriTix.Tests;

public class ImportExcelTests
{
    [Fact]
    public void MontantLuAvecLEspaceInsecableDesMilliers()
    {
        Assert.Equal(1234.56m, ImportExcel.Montant("1\u00A0234,56 €"));
    }
}

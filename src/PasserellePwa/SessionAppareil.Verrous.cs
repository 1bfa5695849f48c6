namespace PasserellePwa;

public sealed partial class SessionAppareil
{
    /// <summary>
    /// Le poste qui tient un verrou sur l'écriture, comme les verrous du PC le disent (table
    /// VERROU, verrou vivant tant que sa connexion l'est) ; "" si personne. The query runs on the
    /// session's own connection: the gateway serves several folders, none of them the PC's current one.
    /// </summary>
    private string BloqueePar(long idOperation)
    {
        using var cmd = Cmd("SELECT FIRST 1 V.POSTE FROM VERROU V JOIN MON$ATTACHMENTS A ON A.MON$ATTACHMENT_ID = V.CONNEXION " +
                            "WHERE V.NOMTABLE = @T AND V.IDENR = @I", ("@T", "OPERATION"), ("@I", idOperation));
        return Convert.ToString(cmd.ExecuteScalar() ?? "").Trim();
    }
}

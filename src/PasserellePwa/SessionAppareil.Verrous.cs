namespace PasserellePwa;

public sealed partial class SessionAppareil
{
    /// <summary>
    /// Le poste qui tient un verrou sur l'écriture, comme les verrous du PC le disent (table
    /// VERROU, verrou vivant tant que sa connexion l'est) ; "" si personne. La requête passe par la
    /// connexion propre à la session : la passerelle sert plusieurs dossiers, dont aucun n'est le dossier courant du PC.
    /// </summary>
    private string BloqueePar(long idOperation)
    {
        using var cmd = Cmd("SELECT FIRST 1 V.POSTE FROM VERROU V JOIN MON$ATTACHMENTS A ON A.MON$ATTACHMENT_ID = V.CONNEXION " +
                            "WHERE V.NOMTABLE = @T AND V.IDENR = @I", ("@T", "OPERATION"), ("@I", idOperation));
        return Convert.ToString(cmd.ExecuteScalar() ?? "").Trim();
    }
}

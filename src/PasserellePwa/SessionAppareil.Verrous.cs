using ZalriTix.Commun;

namespace PasserellePwa;

public sealed partial class SessionAppareil
{
    /// <summary>
    /// Le poste qui tient un verrou sur l'écriture, comme les verrous du PC le disent ;
    /// "" si personne.
    /// </summary>
    private string BloqueePar(long idOperation) => Verrous.BloquePar("OPERATION", idOperation) ?? "";
}

namespace ZalriTix.Commun;

/// <summary>Déclencheurs de la base du dossier, et nom des fenêtres pour leurs réglages.</summary>
public static class Procedures
{
    // Any change to an entry gives it a new DATEMODIF: the refresh signature of the other stations and
    // the phone's concurrency check both rely on it. Rows never modified keep NULL.
    private const string DateModif = "OPERATION_DATEMODIF";
    private const string CorpsDateModif = "AS BEGIN NEW.DATEMODIF = CURRENT_TIMESTAMP; END";

    /// <summary>Crée ou remet à jour les déclencheurs de la base (après Bdd.MetAJourBase).</summary>
    public static void CreationBases()
    {
        if (Bdd.Valeur("SELECT RDB$TRIGGER_SOURCE FROM RDB$TRIGGERS WHERE RDB$TRIGGER_NAME = @N", ("@N", DateModif)) is string source
            && source.Trim() == CorpsDateModif)
            return;
        Bdd.Execute("CREATE OR ALTER TRIGGER " + DateModif + " FOR OPERATION ACTIVE BEFORE UPDATE POSITION 0 " + CorpsDateModif);
    }

    /// <summary>Nom sous lequel les réglages d'une fenêtre sont rangés.</summary>
    public static string NomFenetre(Form f) => string.IsNullOrEmpty(f.Name) ? f.GetType().Name : f.Name;
}

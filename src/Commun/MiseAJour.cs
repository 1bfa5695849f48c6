namespace ZalriTix.Commun;

/// <summary>
/// Surveillance des mises à jour : l'emplacement des mises à jour est un réglage (connexion.ini,
/// [MISEAJOUR] EMPLACEMENT : un répertoire). Un installeur plus récent que le programme qui tourne,
/// trouvé là dans le sous-répertoire du produit, est signalé à l'utilisateur.
/// </summary>
public static class MiseAJour
{
    /// <summary>Délai entre deux coups d'œil (une heure).</summary>
    private const int Intervalle = 60 * 60 * 1000;

    /// <summary>Regarde à l'affichage de la fenêtre principale, puis toutes les heures tant qu'elle est ouverte.</summary>
    public static void Surveille(Form principale, string dossier, string fichierMsi)
    {
        DateTime signale = DateTime.MinValue;
        var minuterie = new System.Windows.Forms.Timer { Interval = Intervalle };
        void Regarde()
        {
            string msi = Installeur(dossier, fichierMsi);
            if (msi == "") return;
            DateTime date = File.GetLastWriteTime(msi);
            // Each new installer is told once.
            if (date == signale) return;
            signale = date;
            Outils.Info("Une nouvelle version de SelviVia Trésorerie est disponible :" + Environment.NewLine + msi
                + Environment.NewLine + Environment.NewLine + "Fermez le logiciel sur ce poste, puis lancez cette mise à jour.");
        }
        minuterie.Tick += (s, e) => Regarde();
        principale.Shown += (s, e) => { Regarde(); minuterie.Start(); };
        principale.FormClosed += (s, e) => minuterie.Dispose();
    }

    /// <summary>L'installeur de l'emplacement réglé s'il est plus récent que le programme, "" sinon.</summary>
    internal static string Installeur(string dossier, string fichierMsi)
    {
        string emplacement = Outils.IniLit("MISEAJOUR", "EMPLACEMENT", "", Path.Combine(AppContext.BaseDirectory, "connexion.ini")).Trim();
        if (emplacement == "") return "";
        string msi = Path.Combine(emplacement, dossier, fichierMsi);
        return File.Exists(msi) && File.GetLastWriteTime(msi) > File.GetLastWriteTime(Application.ExecutablePath) ? msi : "";
    }
}

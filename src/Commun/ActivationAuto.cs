namespace ZalriTix.Commun;

/// <summary>
/// Activation automatique : une clé enregistrée que le serveur d'activation n'a pas encore
/// confirmée (il ne répondait pas) lui est redemandée en tâche de fond pendant la séance.
/// </summary>
public static class ActivationAuto
{
    /// <summary>Délai entre deux demandes au serveur d'activation.</summary>
    internal static int Intervalle = 10 * 60 * 1000;

    /// <summary>La licence vient d'être confirmée ; levé sur le fil de l'interface.</summary>
    public static event Action ActivationReussie;

    /// <summary>Lance les demandes en tâche de fond, s'il y a une clé à faire confirmer.</summary>
    public static void Demarre()
    {
        string cle = Licence.Cle;
        if (Globales.gbActivé || cle == "") return;
        // Captured here, on the interface thread: the thread below hands the result back through it.
        var ui = new WindowsFormsSynchronizationContext();
        new Thread(() =>
        {
            while (true)
            {
                Thread.Sleep(Intervalle);
                string reponse = Licence.Demande("ACTIVE", cle);
                // A refusal ends the attempts; only silence is worth asking again.
                if (reponse == "") continue;
                if (Licence.Confirme(reponse))
                    ui.Post(_ => { Globales.gbActivé = true; ActivationReussie?.Invoke(); }, null);
                return;
            }
        }) { IsBackground = true, Name = "ActivationAuto" }.Start();
    }
}

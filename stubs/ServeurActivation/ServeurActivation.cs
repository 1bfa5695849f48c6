// Remplaçant (stubs/) : le serveur d'activation des licences de l'éditeur, hors d'atteinte ici.
// Il écoute sur 127.0.0.1 et répond « REFUS » à toute ligne : aucune licence n'est jamais confirmée.
// Lancement : mono ServeurActivation.exe [port]   (port 3099 par défaut, celui du réglage [LICENCE] SERVEUR)
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ServeurActivation;

public static class Serveur
{
    public static void Main(string[] args)
    {
        var ecoute = Demarre(args.Length > 0 ? int.Parse(args[0]) : 3099);
        Console.WriteLine("Serveur d'activation (remplaçant) sur " + ecoute.LocalEndpoint + " : refuse toute licence.");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Écoute sur 127.0.0.1 (port 0 : libre) et refuse chaque demande reçue.</summary>
    public static TcpListener Demarre(int port)
    {
        var ecoute = new TcpListener(IPAddress.Loopback, port);
        ecoute.Start();
        new Thread(() =>
        {
            while (true)
            {
                TcpClient c;
                try { c = ecoute.AcceptTcpClient(); } catch (Exception) { return; }
                using (c)
                using (var f = c.GetStream())
                {
                    try
                    {
                        new StreamReader(f, Encoding.UTF8).ReadLine();
                        byte[] reponse = Encoding.UTF8.GetBytes("REFUS Licence inconnue du serveur d'activation.\n");
                        f.Write(reponse, 0, reponse.Length);
                    }
                    catch (IOException) { }
                }
            }
        }) { IsBackground = true }.Start();
        return ecoute;
    }
}

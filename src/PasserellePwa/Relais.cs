using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;

namespace PasserellePwa;

/// <summary>Les messages texte d'une WebSocket passant par le relais.</summary>
public static class Relais
{
    /// <summary>
    /// Le message texte suivant ; null quand la connexion se ferme, ou quand le message dépasse
    /// tailleMax caractères (la connexion est alors coupée).
    /// </summary>
    public static async Task<string> LitTexteAsync(WebSocket ws, int tailleMax)
    {
        var tampon = new byte[65536];
        var recu = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await ws.ReceiveAsync(new ArraySegment<byte>(tampon), CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                recu.Write(tampon, 0, r.Count);
                // UTF-8 takes at most 4 bytes a character: past that the text is surely too long.
                if (recu.Length > 4L * tailleMax) { ws.Abort(); return null; }
                if (r.EndOfMessage) break;
            }
        }
        catch (Exception) { return null; }
        string texte = Encoding.UTF8.GetString(recu.ToArray());
        if (texte.Length > tailleMax) { ws.Abort(); return null; }
        return texte;
    }

    /// <summary>Envoie un message texte.</summary>
    public static Task EnvoieAsync(WebSocket ws, string texte) =>
        ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(texte)), WebSocketMessageType.Text, true, CancellationToken.None);
}

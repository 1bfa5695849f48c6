// Remplaçant (stubs/) : le gestionnaire de services de Windows (sc.exe) là où Windows manque.
// Il écrit ce qu'on lui demande (console et services/sc.log à côté de lui), garde la ligne de
// commande des services créés, et les fait tourner avec mono-service.
//   sc create <nom> binPath= "\"programme.exe\" arguments" [start= auto]
//   sc start <nom> | sc stop <nom> | sc delete <nom>
using System.Diagnostics;
using System.IO;

string dossier = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "services");
Directory.CreateDirectory(dossier);
string Note(string s) { Console.WriteLine(s); File.AppendAllText(Path.Combine(dossier, "sc.log"), DateTime.Now + " " + s + Environment.NewLine); return s; }
Note("sc " + string.Join(" ", args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)));
if (args.Length < 2) return 1;
string fichier = Path.Combine(dossier, args[1] + ".txt"), verrou = Path.Combine(dossier, args[1] + ".pid");
switch (args[0])
{
    case "create":
        int i = Array.IndexOf(args, "binPath=");
        if (i < 0 || i + 1 >= args.Length) return 1;
        File.WriteAllText(fichier, args[i + 1]);
        return 0;
    case "start":
        if (!File.Exists(fichier)) { Note("service inconnu"); return 1; }
        // binPath is "\"exe\" arguments": the program runs under mono-service with its arguments, in the
        // exe's folder, which mono-service makes its base as Windows' service manager does.
        string ligne = File.ReadAllText(fichier).Trim();
        Process.Start(new ProcessStartInfo("mono-service", "-d:\"" + Path.GetDirectoryName(ligne.Split('"')[1]) + "\" -l:\"" + verrou + "\" " + ligne)
            { UseShellExecute = false });
        return 0;
    case "stop":
        if (File.Exists(verrou) && int.TryParse(File.ReadAllText(verrou).Trim(), out int pid))
            try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
        File.Delete(verrou);
        return 0;
    case "delete":
        File.Delete(fichier);
        return 0;
}
return 1;

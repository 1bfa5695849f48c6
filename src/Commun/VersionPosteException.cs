namespace ZalriTix.Commun;

/// <summary>La base du dossier a été mise à jour par une version du programme plus récente que celle de ce poste.</summary>
public class VersionPosteException(string message) : Exception(message);

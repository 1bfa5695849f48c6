namespace PasserellePwa
{
    /// <summary>
    /// Identite du logiciel.
    /// </summary>
    public static class Logiciel
    {
        /// <summary>
        /// Code metier du logiciel.
        /// </summary>
        public const string Code = "TRESORERIE";
    }
}

namespace AgentManager.BLL.Utility
{
    /// <summary>
    /// Classe di utilità per il confronto tra stringhe
    /// </summary>
    public static class StringCompare
    {
        /// <summary>
        /// Compara le stringhe passate in upper (case unsensitive))
        /// </summary>
        /// <param name="str1">prima stringa</param>
        /// <param name="str2">seconda stringa</param>
        /// <returns>True se le stringhe sono uguali, in caso contrario False</returns>
        public static bool IsStringEqualInUpper(string str1, string str2)
        {
            // ToUpper uses the current culture and throws NullReferenceException when either
            // argument is null.
            return str1.ToUpper() == str2.ToUpper();
        }
    }
}

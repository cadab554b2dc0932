namespace ExtensionsCore.Encryption
{
    /// <summary>
    /// Placeholder: the real class un-hides configured secrets, and by the owner's rule no working
    /// decoder is written here. It returns the text it is given, so configure plain secrets.
    /// </summary>
    public static class TK5Cryptography
    {
        public static string DecodeString(string text)
        {
            return text;
        }
    }
}

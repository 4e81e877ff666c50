namespace Security2
{
    /// <summary>
    /// The licence credential of this installation. No credential is part of this tree, so every
    /// check refuses: Check and Validate report the missing licence, and the token is empty.
    /// </summary>
    internal class CredentialProvider
    {
        private static readonly CredentialProvider instance = new CredentialProvider();

        public static CredentialProvider GetInstance()
        {
            return instance;
        }

        public string Token
        {
            get { return string.Empty; }
        }

        public string Check()
        {
            return "no licence credential";
        }

        public string Validate()
        {
            return this.Check();
        }
    }
}

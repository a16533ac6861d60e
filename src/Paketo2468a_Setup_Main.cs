namespace TalsaLor
{
    public enum InstallScope
    {
        /// <summary>
        /// Zero is the default value, so an uninitialized scope means User.
        /// </summary>
        User = 0,
        Machine = 1,
    }

    internal static class PayloadInfo
    {
        public const string AppVersion = "2.6.0";
        /// <summary>
        /// Lowercase hex SHA-256 of the payload, 64 characters long.
        /// </summary>
        public const string AppSha256 = "a96dda09141f0c0dec935b45457bcca0013ebf463d6ff286fa31f5b9ed625a8e";
    }
}

/*
 * Defines install scope values (user or machine) and the payload version string.
 */
namespace TalsaLor
{
    public enum InstallScope
    {
        User = 0,
        Machine = 1,
    }

    internal static partial class PayloadInfo
    {
        public const string AppVersion = "2.6.0";
    }
}

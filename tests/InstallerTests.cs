/*
 * Tests call the static Installer methods against real folders under a unique temporary root and
 * against real registry keys. Each test builds its starting state with the helpers (FakeApp,
 * SetRun, or Install, which verifies the payload, copies the files and registers them). It then
 * calls one Installer step and checks the files, the registry values and the SHA-256 of the copied
 * exe against the embedded payload. xUnit creates a new instance for each test and calls Dispose
 * after it, so every test gets its own root.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using Xunit;

namespace TalsaLor.Tests
{
    /// <summary>
    /// Le moteur tel que SetupUi l'appelle, sous Mono : fichiers dans un dossier temporaire, registre émulé
    /// de Mono (HKCU, et HKLM pour une copie pour tous les utilisateurs). Les clés, valeurs et dossiers créés sont retirés à la fin de chaque test.
    /// </summary>
    public sealed class InstallerTests : IDisposable
    {
        /// <summary>
        /// The uninstall key is deleted under both HKCU and HKLM in Dispose, because a test may
        /// register either scope.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Oblivio";
        private const string LegacyUninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DALMEVIK.Purge";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so the folder name is unique and
        /// free of separators.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "talsalor-" + Guid.NewGuid().ToString("N"));
        private readonly string dir;
        /// <summary>
        /// Uninstall with keepData false is expected to delete data under this per-user folder,
        /// which may also exist outside the tests.
        /// </summary>
        private readonly string publisherDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Installer.Publisher);
        /// <summary>
        /// Dispose deletes publisherDir only when this is false, so a folder that existed before
        /// the test is left alone.
        /// </summary>
        private readonly bool hadPublisherDir;

        public InstallerTests()
        {
            dir = Path.Combine(root, Installer.AppName);
            hadPublisherDir = Directory.Exists(publisherDir);
        }

        public void Dispose()
        {
            // Passing false makes DeleteSubKeyTree skip a missing key instead of throwing, so
            // cleanup works whichever keys the test created.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(LegacyUninstallKey, false);
            // CreateSubKey opens the Run key, or creates it if needed, so both DeleteValue calls
            // always have a key; their false argument ignores absent values.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                k.DeleteValue(Installer.AppName, false);
                k.DeleteValue(Installer.LegacyAppName, false);
            }
            if (Directory.Exists(root)) Directory.Delete(root, true);
            if (!hadPublisherDir && Directory.Exists(publisherDir)) Directory.Delete(publisherDir, true);
        }

        /// <summary>
        /// The expectations: null compares equal to "0", missing segments count as zero ("2.6"
        /// equals "2.6.0"), segments compare as numbers (10 is greater than 9), a fourth segment is
        /// ignored, and a non-numeric segment reads as 0.
        /// </summary>
        [Fact]
        public void CompareVersions_ReadsThreeNumericSegments()
        {
            Assert.Equal(0, Installer.CompareVersions(null, "0"));
            Assert.Equal(-1, Installer.CompareVersions(null, "2.6.0"));
            Assert.Equal(0, Installer.CompareVersions("2.6", "2.6.0"));
            Assert.Equal(1, Installer.CompareVersions("2.10.0", "2.9.5"));
            Assert.Equal(-1, Installer.CompareVersions("2.9.5", "2.10.0"));
            Assert.Equal(0, Installer.CompareVersions("2.6.0.9", "2.6.0.1"));
            Assert.Equal(0, Installer.CompareVersions("2.x.0", "2.0.0"));
        }

        [Fact]
        public void FindInstalled_ReturnsOnlyARegisteredFolderOfOurs()
        {
            InstallScope scope;
            FakeApp(dir);
            Installer.Register(InstallScope.User, dir);
            Assert.Equal(dir, Installer.FindInstalled(out scope));
            Assert.Equal(InstallScope.User, scope);

            // Copie pour tous les utilisateurs : clé sous HKLM
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey);
            // The HKCU key was just removed, so the only registration is under HKLM and the scope
            // must come back as Machine.
            Installer.Register(InstallScope.Machine, dir);
            Assert.Equal(dir, Installer.FindInstalled(out scope));
            Assert.Equal(InstallScope.Machine, scope);
            // Without the false argument this throws if the key is absent, so it also confirms
            // that Register wrote to HKLM.
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey);

            // Dossier d'un autre nom, chemin avec un guillemet, dossier sans Oblivio.exe
            string other = Path.Combine(root, "Autre");
            string quoted = Path.Combine(root, "a\"b", Installer.AppName);
            string empty = Path.Combine(root, "vide", Installer.AppName);
            // Each case must give null: a folder not named AppName, a path containing a double
            // quote, and a registered folder whose exe is gone.
            foreach (string d in new[] { other, quoted, empty })
            {
                FakeApp(d);
                Installer.Register(InstallScope.User, d);
                // The exe is deleted only after Register, so the registration still exists while
                // the folder no longer holds the exe.
                if (d == empty) File.Delete(Path.Combine(d, Installer.ExeName));
                Assert.Null(Installer.FindInstalled(out scope));
            }
        }

        [Fact]
        public void RemoveLegacyInstall_CarriesOverRunValueAndRemovesOldInstall()
        {
            string oldDir = Path.Combine(root, Installer.LegacyAppName);
            Directory.CreateDirectory(oldDir);
            foreach (string f in new[] { "DalmevikPurge.exe", "Desinstaller.exe", "myv.ico" })
                File.WriteAllText(Path.Combine(oldDir, f), "ancien");
            Registry.CurrentUser.CreateSubKey(LegacyUninstallKey).Dispose();
            // The old Run value holds the old exe path plus an argument; the migration should keep
            // "--agent" and point it at the new exe.
            SetRun(Installer.LegacyAppName, "\"C:\\ancien\\DalmevikPurge.exe\" --agent");

            Installer.RemoveLegacyInstall(InstallScope.User, dir);

            // With dir = root\AppName, the expected value is the quoted Path.Combine(dir, ExeName)
            // followed by " --agent".
            Assert.Equal("\"" + Path.Combine(dir, Installer.ExeName) + "\" --agent", GetRun(Installer.AppName));
            Assert.Null(GetRun(Installer.LegacyAppName));
            Assert.Null(Registry.CurrentUser.OpenSubKey(LegacyUninstallKey));
            Assert.False(Directory.Exists(oldDir));

            // Une valeur déjà migrée reste telle quelle
            SetRun(Installer.AppName, "déjà là");
            // The second pass checks that an existing AppName value is not overwritten, while the
            // legacy value is still removed.
            SetRun(Installer.LegacyAppName, "ancien");
            Installer.RemoveLegacyInstall(InstallScope.User, dir);
            Assert.Equal("déjà là", GetRun(Installer.AppName));
            Assert.Null(GetRun(Installer.LegacyAppName));
        }

        [Fact]
        public void Install_CopiesVerifiedPayloadAndRegistersIt()
        {
            Install();

            Assert.Equal(PayloadSha256(), Sha256(File.ReadAllBytes(Path.Combine(dir, Installer.ExeName))));
            Assert.True(File.Exists(Path.Combine(dir, "myv.ico")));
            Assert.True(File.Exists(Path.Combine(dir, Installer.UninstallerName)));
            InstallScope scope;
            Assert.Equal(dir, Installer.FindInstalled(out scope));
            // InstalledVersion reads the version from the installed folder and must match the
            // installer's own Version.
            Assert.Equal(0, Installer.CompareVersions(Installer.InstalledVersion(dir), Installer.Version));
        }

        [Fact]
        public void CopyFiles_ReplacesExistingExeAndOldUninstaller()
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, Installer.ExeName), "ancienne version");
            File.WriteAllText(Path.Combine(dir, "Desinstaller.exe"), "ancien");

            Installer.CopyFiles(dir);

            Assert.Equal(PayloadSha256(), Sha256(File.ReadAllBytes(Path.Combine(dir, Installer.ExeName))));
            Assert.False(File.Exists(Path.Combine(dir, "Desinstaller.exe")));
            // No file with the ".nouveau" suffix may remain next to the exe after the replacement.
            Assert.False(File.Exists(Path.Combine(dir, Installer.ExeName + ".nouveau")));
        }

        [Fact]
        public void Uninstall_RemovesInstallAndDataUnlessKept()
        {
            string data = Path.Combine(publisherDir, "Purge");
            Install();
            // A legacy uninstaller is placed in the folder so the test also checks that Uninstall
            // removes it.
            File.WriteAllText(Path.Combine(dir, "Desinstaller.exe"), "ancien");
            Directory.CreateDirectory(data);

            // false means the data is not kept, so the data folder under publisherDir must be
            // deleted too.
            Installer.Uninstall(InstallScope.User, dir, false);

            foreach (string f in new[] { Installer.ExeName, "myv.ico", "Desinstaller.exe" })
                Assert.False(File.Exists(Path.Combine(dir, f)), f);
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
            InstallScope scope;
            Assert.Null(Installer.FindInstalled(out scope));
            Assert.False(Directory.Exists(data));

            Install();
            Directory.CreateDirectory(data);
            // true keeps the data: the exe goes, but the data folder stays.
            Installer.Uninstall(InstallScope.User, dir, true);
            Assert.False(File.Exists(Path.Combine(dir, Installer.ExeName)));
            Assert.True(Directory.Exists(data));
        }

        // Les étapes de SetupUi.RunInstall qui tournent hors de Windows, dans leur ordre
        private void Install()
        {
            Installer.VerifyPayload();
            Installer.CopyFiles(dir);
            Installer.Register(InstallScope.User, dir);
        }

        /// <summary>
        /// The placeholder exe holds only text, which is enough for the tests that need the file to
        /// exist.
        /// </summary>
        private static void FakeApp(string d)
        {
            Directory.CreateDirectory(d);
            File.WriteAllText(Path.Combine(d, Installer.ExeName), "exe");
        }

        private static void SetRun(string name, string value)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                k.SetValue(name, value);
        }

        /// <summary>
        /// Returns null when the Run key is missing, the value is missing, or the value is not a
        /// string.
        /// </summary>
        private static string GetRun(string name)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                return k != null ? k.GetValue(name) as string : null;
        }

        private static string PayloadSha256()
        {
            // The expected bytes come from the resource embedded in the Installer assembly, so the
            // hash checks compare the copied exe with exactly that payload.
            using (Stream s = typeof(Installer).Assembly.GetManifestResourceStream("TalsaLor.Payload.Oblivio.exe"))
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return Sha256(ms.ToArray());
            }
        }

        private static string Sha256(byte[] data)
        {
            // This gives lowercase hex without hyphens, 64 characters for the 32-byte digest, so
            // two hashes compare as plain strings.
            using (SHA256 h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }
}

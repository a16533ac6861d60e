using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace TalsaLor
{
    /// <summary>
    /// Moteur de l'installateur : écrit les fichiers, l'association .myv, les raccourcis, le désinstalleur,
    /// l'entrée « Programmes et fonctionnalités ». N'a AUCUNE interface : la fenêtre vit dans SetupUi.
    /// </summary>
    public static partial class Installer
    {
        /// <summary>
        /// AppName is also the install folder's leaf name, the shortcut name, the Run value and the
        /// pipe prefix. IsOurDir and IsOurDirOrEmpty check the folder leaf against it, so renaming
        /// it leaves existing installs unreachable by uninstall.
        /// </summary>
        public const string AppName = "Oblivio";
        public const string Publisher = "DALMEVIK";
        // Nom d'origine de l'app et de l'installateur, pour le repérage des installations existantes
        public const string LegacyAppName = "DALMEVIK Purge";
        public const string ExeName = "Oblivio.exe";
        private const string LegacyExeName = "DalmevikPurge.exe";
        public const string UninstallerName = "uninstall.exe";
        private const string LegacyUninstallerName = "Desinstaller.exe";

        /// <summary>
        /// FindInstalled and Uninstall look this key up under the hive chosen by Root, in the same
        /// place Register writes it.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Oblivio";
        private const string LegacyUninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DALMEVIK.Purge";
        private const string ProgId = "Oblivio.Document";
        private const string LegacyProgId = "DALMEVIK.Coffre";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// This is written as DisplayVersion. CompareVersions reads only the first three segments.
        /// </summary>
        public static string Version { get { return PayloadInfo.AppVersion; } }

        /// <summary>
        /// User scope lives under LocalAppData\Programs. Machine scope lives under Program Files,
        /// which a 32-bit process on 64-bit Windows resolves to the x86 folder. Both end in
        /// AppName, which ScheduleSelfDelete requires.
        /// </summary>
        public static string TargetDir(InstallScope s)
        {
            if (s == InstallScope.User)
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), AppName);
        }

        // ------------------------------------------------------------------ environnement
        public static bool IsElevated
        {
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }

        /// <summary>
        /// All association and uninstall-key writes follow this mapping: User goes to HKCU,
        /// anything else to HKLM.
        /// </summary>
        private static RegistryKey Root(InstallScope s)
        {
            return s == InstallScope.User ? Registry.CurrentUser : Registry.LocalMachine;
        }

        /// <summary>Lit un composant embarqué dans l'exe.</summary>
        private static byte[] Payload(string name)
        {
            // The build must embed each component under exactly "TalsaLor.Payload." plus the name.
            // Otherwise the stream is null and the install aborts.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("TalsaLor.Payload." + name))
            {
                if (s == null)
                    throw new InvalidOperationException("Composant manquant dans l'installateur : " + name);
                MemoryStream ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The hash is lowercase hex without dashes (64 characters), so it compares to the constant
        /// by plain string equality.
        /// </summary>
        private static string Sha256(byte[] data)
        {
            using (SHA256 h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Empreinte SHA-256 attendue du programme embarqué.</summary>
        private const string EmbeddedPayloadSha256 = PayloadInfo.AppSha256;

        /// <summary>Vérifie l'intégrité du payload embarqué : l'exe ne peut pas avoir été modifié.</summary>
        public static void VerifyPayload()
        {
            // The payload is hashed in memory before anything touches the disk. Any mismatch
            // throws, and nothing is written.
            if (Sha256(Payload(ExeName)) != EmbeddedPayloadSha256)
                throw new InvalidOperationException(
                    "L'empreinte du programme embarqué ne correspond pas : l'installateur a été modifié. "
                    + "Installation annulée par sécurité.");
        }

        // ------------------------------------------------------------------ version installée / en cours
        public static bool AppRunning()
        {
            // The names are given without extension. The check counts every process with that
            // name, including copies run by other users.
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)).Length > 0
                || Process.GetProcessesByName(Path.GetFileNameWithoutExtension(LegacyExeName)).Length > 0;
        }

        /// <summary>
        /// Returns "major.minor.build" from the file version, falling back to the older exe name.
        /// It returns null when neither file exists or reading fails, and CompareVersions treats
        /// null as "0".
        /// </summary>
        public static string InstalledVersion(string dir)
        {
            try
            {
                string p = Path.Combine(dir, ExeName);
                if (!File.Exists(p)) p = Path.Combine(dir, LegacyExeName);
                if (!File.Exists(p)) return null;
                var vi = FileVersionInfo.GetVersionInfo(p);
                return vi.FileMajorPart + "." + vi.FileMinorPart + "." + vi.FileBuildPart;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Compare deux versions jusqu'au troisième segment. +1 | 0 | -1.</summary>
        public static int CompareVersions(string a, string b)
        {
            // Null counts as "0", and missing or non-numeric segments count as 0. So "2.6" equals
            // "2.6.0", and "2.10.0" is greater than "2.9.5" because segments compare as numbers. A
            // fourth segment is ignored.
            string[] pa = (a ?? "0").Split('.'), pb = (b ?? "0").Split('.');
            for (int i = 0; i < 3; i++)
            {
                int x = i < pa.Length ? Num(pa[i]) : 0, y = i < pb.Length ? Num(pb[i]) : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        private static int Num(string s) { int n; return int.TryParse(s, out n) ? n : 0; }

        // ------------------------------------------------------------------ fermeture de l'app en cours

        /// <summary>
        /// Demande à l'app de se fermer par son tube nommé « QUIT » (protocole existant de l'IHM), puis attend.
        /// Retourne false si l'app tourne encore après le délai.
        /// </summary>
        public static bool StopRunningApp(int timeoutMs)
        {
            if (!AppRunning()) return true;
            // The pipe names carry the current user's SID, so only a copy under this account can
            // be reached. A copy run by another user still counts in AppRunning, and the method
            // then returns false.
            string sid = WindowsIdentity.GetCurrent().User.Value;
            // Both the current and the older pipe name are tried. Each Connect waits up to 1.5 s,
            // so absent pipes cost up to about 3 s before polling starts.
            foreach (string pipe in new[] { AppName + "." + sid, "DALMEVIK.Purge." + sid })
            {
                try
                {
                    using (var c = new NamedPipeClientStream(".", pipe, PipeDirection.Out))
                    {
                        c.Connect(1500);
                        // The command text and its trailing newline must stay exactly as the app
                        // reads them.
                        byte[] b = Encoding.UTF8.GetBytes("QUIT\n");
                        c.Write(b, 0, b.Length);
                        c.Flush();
                    }
                }
                catch (Exception) { }
            }
            // Polls every 250 ms; for example, timeoutMs 5000 gives 20 checks. The check after the
            // loop catches an exit during the last sleep.
            for (int n = 0; n < timeoutMs; n += 250)
            {
                if (!AppRunning()) return true;
                Thread.Sleep(250);
            }
            return !AppRunning();
        }

        // ------------------------------------------------------------------ files
        public static void CopyFiles(string dir)
        {
            Directory.CreateDirectory(dir);
            var exe = Payload(ExeName);
            string final = Path.Combine(dir, ExeName);
            // Ecriture atomique : on écrit une copie temporaire puis on la renomme. Un disque plein, une
            // antivirus qui verrouille ou une coupure de courant en écrivant Oblivio.exe directement
            // laisserait un exe incomplet sous son nom d'origine, que le raccourci lancerait. Là, soit la
            // copie existante est intacte, soit la nouvelle est complète — jamais un mélange.
            string tmp = final + ".nouveau";
            File.WriteAllBytes(tmp, exe);
            // The file is re-read from disk and re-hashed, so content altered after writing is
            // never moved into place. The temporary copy is removed before throwing.
            if (Sha256(File.ReadAllBytes(tmp)) != EmbeddedPayloadSha256)
            {
                File.Delete(tmp);
                throw new IOException("Le programme écrit sur le disque ne correspond pas à l'original (disque ou antivirus ?).");
            }
            ReplaceFile(tmp, final);
            File.WriteAllBytes(Path.Combine(dir, "myv.ico"), Payload("myv.ico"));
            // When this process is already the installed uninstall.exe, copying onto itself would
            // fail, so the copy is skipped.
            string self = Assembly.GetExecutingAssembly().Location;
            string uninst = Path.Combine(dir, UninstallerName);
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(uninst), StringComparison.OrdinalIgnoreCase))
                File.Copy(self, uninst, true);
            // Le désinstalleur d'origine (Desinstaller.exe), devenu inutile : on le supprime s'il est présent
            string oldUninst = Path.Combine(dir, LegacyUninstallerName);
            // The older uninstaller is not deleted if it is the running file. A locked file is
            // left in place.
            if (File.Exists(oldUninst) && !string.Equals(Path.GetFullPath(self), Path.GetFullPath(oldUninst), StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(oldUninst); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Remplace le fichier d'un coup dès qu'il n'est plus verrouillé, plusieurs tentatives, sinon par
        /// renommage du précédent.
        /// </summary>
        private static void ReplaceFile(string tmp, string final)
        {
            // On a fresh install nothing blocks the move.
            if (!File.Exists(final)) { File.Move(tmp, final); return; }
            // Up to 12 tries, 400 ms apart (about 4.8 s), give a closing app or a scanner time to
            // release the old exe.
            for (int i = 0; i < 12; i++)
            {
                try { File.Delete(final); File.Move(tmp, final); return; }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
                Thread.Sleep(400);
            }
            // Impossible de supprimer le fichier installé : on le déplace de côté puis on met le nouveau à
            // sa place ; l'ancienne copie est effacée ensuite si c'est possible.
            string old = final + ".ancien-" + DateTime.Now.ToString("yyyyMMddHHmmss");
            try
            {
                // Windows generally allows renaming an executable in use even when deleting it
                // fails. The renamed copy stays behind if it cannot be deleted.
                File.Move(final, old);
                File.Move(tmp, final);
                try { File.Delete(old); } catch (Exception) { }
            }
            catch (Exception e)
            {
                try { File.Delete(tmp); } catch (Exception) { }
                throw new IOException("Le programme installé est verrouillé par un autre logiciel (antivirus ?) : " + e.Message, e);
            }
        }

        /// <summary>
        /// Retire une installation précédente portant l'ancien nom « DALMEVIK Purge » : raccourcis du menu
        /// Démarrer et du Bureau, démarrage automatique, association .myv, clé de désinstallation, fichiers
        /// (exe, icône, désinstalleurs). Le dossier n'est supprimé que s'il est devenu vide.
        /// Les données, elles, sont conservées.
        /// </summary>
        public static void RemoveLegacyInstall(InstallScope s, string newDir)
        {
            // Raccourcis de l'ancienne version : menu Démarrer et Bureau
            foreach (var f in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms,
                                      Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory })
            {
                try
                {
                    // Both per-user and all-users folders are tried whatever the scope. Failures,
                    // such as no rights on the common folders, are ignored.
                    string lnk = Path.Combine(Environment.GetFolderPath(f), LegacyAppName + ".lnk");
                    if (File.Exists(lnk)) File.Delete(lnk);
                }
                catch (Exception) { }
            }
            // Démarrage automatique de l'ancienne version (sans toucher à une entrée déjà migrée)
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true))
                    if (k != null && k.GetValue(LegacyAppName) != null)
                    {
                        // An existing value under the new name is kept. Otherwise the older entry
                        // is carried over, pointing at the new exe with --agent.
                        if (k.GetValue(AppName) == null)
                            k.SetValue(AppName, "\"" + Path.Combine(newDir, ExeName) + "\" --agent");
                        k.DeleteValue(LegacyAppName);
                    }
            }
            catch (Exception) { }
            // Associations de fichiers avec l'ancienne version
            foreach (InstallScope sc in new[] { InstallScope.User, InstallScope.Machine })
            {
                // Both hives are cleaned whatever the scope. Without rights, the HKLM deletion
                // throws and is ignored.
                try { Root(sc).DeleteSubKeyTree(@"Software\Classes\" + LegacyProgId, false); }
                catch (Exception) { }
                // Sa clé « Programmes et fonctionnalités »
                try { Root(sc).DeleteSubKeyTree(LegacyUninstallKey, false); }
                catch (Exception) { }
            }
            // Fichiers dans l'ancien dossier, qu'on saute s'il est le nouveau (même chemin à la casse près).
            string oldDir = Path.Combine(Path.GetDirectoryName(newDir.TrimEnd('\\')), LegacyAppName);
            if (string.Equals(oldDir, newDir, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(oldDir)) return;
            // The current names are removed too, in case a newer build was placed in the older
            // folder.
            foreach (var f in new[] { LegacyExeName, ExeName, "myv.ico", UninstallerName, LegacyUninstallerName })
            {
                try
                {
                    string p = Path.Combine(oldDir, f);
                    if (File.Exists(p)) File.Delete(p);
                }
                catch (Exception) { }
            }
            // Le dossier lui-même s'il est devenu vide (ou n'a jamais contenu que ces fichiers)
            try { if (Directory.GetFileSystemEntries(oldDir).Length == 0) Directory.Delete(oldDir); }
            catch (Exception) { }
        }

        public static void Associate(InstallScope s, string dir)
        {
            string exe = Path.Combine(dir, ExeName);
            // These are per-scope Software\Classes keys. For that user, an HKCU entry takes
            // precedence over the HKLM one.
            using (RegistryKey k = Root(s).CreateSubKey(@"Software\Classes\.myv"))
                k.SetValue("", ProgId);
            using (RegistryKey k = Root(s).CreateSubKey(@"Software\Classes\" + ProgId))
            {
                k.SetValue("", "Document chiffré DALMEVIK");
                k.SetValue("FriendlyTypeName", "Document chiffré DALMEVIK");
                using (RegistryKey ic = k.CreateSubKey("DefaultIcon"))
                    ic.SetValue("", "\"" + Path.Combine(dir, "myv.ico") + "\"");
                using (RegistryKey cmd = k.CreateSubKey(@"shell\open\command"))
                    cmd.SetValue("", "\"" + exe + "\" --open \"%1\"");
            }
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }

        public static void Shortcuts(InstallScope s, string dir, bool desktop)
        {
            string exe = Path.Combine(dir, ExeName);
            string startMenu = Environment.GetFolderPath(s == InstallScope.User ? Environment.SpecialFolder.Programs : Environment.SpecialFolder.CommonPrograms);
            CreateShortcut(Path.Combine(startMenu, AppName + ".lnk"), exe, dir);
            string desktopDir = Environment.GetFolderPath(s == InstallScope.User ? Environment.SpecialFolder.DesktopDirectory : Environment.SpecialFolder.CommonDesktopDirectory);
            string lnk = Path.Combine(desktopDir, AppName + ".lnk");
            // The Start menu shortcut is always rewritten. The desktop one is removed when not
            // wanted, so a reinstall reflects the current choice.
            if (desktop) CreateShortcut(lnk, exe, dir);
            else if (File.Exists(lnk)) File.Delete(lnk);
        }

        public static void Register(InstallScope s, string dir)
        {
            using (RegistryKey k = Root(s).CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", AppName);
                k.SetValue("DisplayVersion", Version);
                k.SetValue("Publisher", Publisher);
                k.SetValue("DisplayIcon", Path.Combine(dir, ExeName));
                k.SetValue("InstallLocation", dir);
                // Main enters uninstall mode only when /uninstall is the sole argument.
                k.SetValue("UninstallString", "\"" + Path.Combine(dir, UninstallerName) + "\" /uninstall");
                // These stop Programs and Features from offering Modify and Repair.
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // The size is in KB: exe bytes / 1024 plus a 3000 KB margin. For example, a 2 MiB
                // exe gives 2048 + 3000 = 5048.
                k.SetValue("EstimatedSize", (int)(new FileInfo(Path.Combine(dir, ExeName)).Length / 1024 + 3000), RegistryValueKind.DWord);
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }
        }

        // ------------------------------------------------------------------ désinstallation
        /// <summary>
        /// Retrouve une installation existante par sa clé de désinstallation (nom actuel ou d'origine), à
        /// condition que le dossier indiqué contienne bien l'application. Null si absente.
        /// </summary>
        public static string FindInstalled(out InstallScope scope)
        {
            // The current key is searched before the older one, and User before Machine. The first
            // entry whose folder passes IsOurDir wins; otherwise the result is null with scope
            // User.
            foreach (string sub in new[] { UninstallKey, LegacyUninstallKey })
                foreach (InstallScope s in new[] { InstallScope.User, InstallScope.Machine })
                {
                    using (RegistryKey k = Root(s).OpenSubKey(sub))
                    {
                        string dir = k != null ? k.GetValue("InstallLocation") as string : null;
                        if (!string.IsNullOrEmpty(dir) && IsOurDir(dir))
                        {
                            scope = s;
                            return dir;
                        }
                    }
                }
            scope = InstallScope.User;
            return null;
        }

        private static bool IsOurDir(string dir)
        {
            // The stored path is rejected if it has a quote, a leaf other than the two known
            // names, or no app exe. This keeps an edited InstallLocation from steering uninstall
            // to another folder.
            if (dir.IndexOf('"') >= 0) return false;
            string leaf = Path.GetFileName(dir.TrimEnd('\\'));
            bool ours = string.Equals(leaf, AppName, StringComparison.OrdinalIgnoreCase) || string.Equals(leaf, LegacyAppName, StringComparison.OrdinalIgnoreCase);
            return ours && (File.Exists(Path.Combine(dir, ExeName)) || File.Exists(Path.Combine(dir, LegacyExeName)));
        }

        /// <summary>
        /// Retire les raccourcis, l'association, le démarrage automatique, les tâches planifiées, la clé de
        /// désinstallation et les fichiers installés. Les données utilisateur (%LocalAppData%\MYVERS\Purge)
        /// ne sont supprimées que si keepData est faux.
        /// </summary>
        public static void Uninstall(InstallScope s, string dir, bool keepData)
        {
            string exe = Path.Combine(dir, ExeName);
            // Raccourcis
            foreach (var f in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms,
                                      Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory })
            {
                try
                {
                    string lnk = Path.Combine(Environment.GetFolderPath(f), AppName + ".lnk");
                    if (File.Exists(lnk)) File.Delete(lnk);
                }
                catch (Exception) { }
            }
            // Association du type : on ne l'enlève que si elle pointe sur ce dossier
            try
            {
                using (RegistryKey k = Root(s).OpenSubKey(@"Software\Classes\" + ProgId + @"\shell\open\command"))
                {
                    string cmd = k != null ? k.GetValue("") as string : null;
                    // The association is matched as a substring of the open command against this
                    // exe path, ignoring case.
                    if (cmd != null && cmd.IndexOf(exe, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Root(s).DeleteSubKeyTree(@"Software\Classes\" + ProgId, false);
                        Root(s).DeleteSubKeyTree(@"Software\Classes\.myv", false);
                        SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
                    }
                }
            }
            catch (Exception) { }
            // Démarrage automatique
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true))
                    if (k != null && k.GetValue(AppName) != null) k.DeleteValue(AppName);
            }
            catch (Exception) { }
            // Tâches planifiées de l'agent (celles du dossier \Oblivio\)
            RemoveScheduledTasks();
            // From here on, steps are not wrapped in try/catch, so a failure propagates to the
            // caller. The app must already be stopped for the exe delete to succeed. uninstall.exe
            // itself is left for ScheduleSelfDelete.
            Root(s).DeleteSubKeyTree(UninstallKey, false);
            File.Delete(exe);
            string icon = Path.Combine(dir, "myv.ico");
            if (File.Exists(icon)) File.Delete(icon);
            string oldUninst = Path.Combine(dir, LegacyUninstallerName);
            if (File.Exists(oldUninst))
            {
                // Peut être verrouillé : l'échec est ignoré
                try { File.Delete(oldUninst); } catch (Exception) { }
            }
            if (!keepData)
            {
                // The data folder is LocalAppData\Publisher\Purge for the current user only. Its
                // deletion is recursive.
                string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Publisher, "Purge");
                if (Directory.Exists(data)) Directory.Delete(data, true);
            }
        }

        /// <summary>Supprime les tâches planifiées du dossier \Oblivio\.</summary>
        private static void RemoveScheduledTasks()
        {
            try
            {
                string list;
                // On a non-zero exit, nothing is removed. With /NH, every CSV line starts with the
                // quoted task path.
                if (SchTasks("/Query /FO CSV /NH", out list) != 0) return;
                foreach (string l in list.Split('\n'))
                {
                    string t = l.Trim();
                    // Ligne CSV : le nom de la tâche est entre les premiers guillemets
                    if (!t.StartsWith("\"\\Oblivio\\", StringComparison.OrdinalIgnoreCase)) continue;
                    // Searching from index 1 skips the opening quote, so end is the closing one.
                    int end = t.IndexOf('"', 1);
                    if (end < 0) continue;
                    string name = t.Substring(1, end - 1);
                    // A name containing a quote is skipped because it is passed inside quotes.
                    if (name.IndexOf('"') < 0)
                        SchTasks("/Delete /TN \"" + name + "\" /F", out list);
                }
            }
            catch (Exception) { }
        }

        private static int SchTasks(string args, out string output)
        {
            // The full System32 path means a schtasks.exe elsewhere on PATH or in the current
            // folder is not used.
            var psi = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe"), args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                string o = p.StandardOutput.ReadToEnd(), e = p.StandardError.ReadToEnd();
                p.WaitForExit(30000);
                output = o + e;
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Supprimer un exécutable en cours d'exécution : on passe par un script détaché qui patiente
        /// quelques secondes puis efface le désinstalleur et le dossier.
        /// </summary>
        public static void ScheduleSelfDelete(string dir)
        {
            // The script only ever runs for a folder whose leaf is AppName and that holds no shell
            // metacharacters.
            if (!IsOurDirOrEmpty(dir)) return;
            string uninst = Path.Combine(dir, UninstallerName);
            string cmd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
            // ping -n 3 waits about 2 s so this process can exit and release uninstall.exe. /d
            // skips AutoRun commands. rmdir without /s removes the folder only if it is empty.
            var psi = new ProcessStartInfo(cmd, "/d /c ping 127.0.0.1 -n 3 >nul & del /f /q \"" + uninst + "\" & rmdir \"" + dir + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            Process.Start(psi);
        }

        private static bool IsOurDirOrEmpty(string dir)
        {
            // défense : jamais un argument suspect dans la ligne de commande du cmd au-dessus
            if (dir.IndexOfAny(new[] { '"', '&', '%', '^', '|', '<', '>', '(', ')', '!' }) >= 0) return false;
            // Only AppName is accepted here, not the older name.
            return string.Equals(Path.GetFileName(dir.TrimEnd('\\')), AppName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Lance l'application installée en « niveau normal » même si l'installateur est élevé.</summary>
        public static void LaunchUnelevated(string dir)
        {
            string exe = Path.Combine(dir, ExeName);
            if (!File.Exists(exe)) return;
            if (IsElevated)
            {
                // Process.Start hérite du jeton élevé : on passe par explorer.exe, qui redescend au niveau
                // normal.
                Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + exe + "\"") { UseShellExecute = false });
            }
            else
            {
                // The working directory is the install folder, matching the shortcuts.
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = dir });
            }
        }

        // ------------------------------------------------------------------ raccourcis (IShellLink)
        private static void CreateShortcut(string lnkPath, string target, string workDir)
        {
            // The Start menu subfolder may not exist yet, for example on a fresh profile.
            Directory.CreateDirectory(Path.GetDirectoryName(lnkPath));
            var link = (IShellLinkW)new ShellLink();
            link.SetPath(target);
            link.SetWorkingDirectory(workDir);
            link.SetDescription("Purge conforme RGPD et coffre de documents chiffrés");
            link.SetIconLocation(target, 0);
            ((IPersistFile)link).Save(lnkPath, true);
            // The COM object is released right away instead of waiting for finalization.
            Marshal.ReleaseComObject(link);
        }

        /// <summary>
        /// Methods are called by vtable slot, so this declaration order must match the native
        /// interface exactly. Reordering or removing a member breaks the calls.
        /// </summary>
        [ComImport]
        [Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int max, IntPtr fd, uint flags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int max);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int max);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int max);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short hotkey);
            void SetHotkey(short hotkey);
            void GetShowCmd(out int cmd);
            void SetShowCmd(int cmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int max, out int index);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
            void Resolve(IntPtr hwnd, uint flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }

        /// <summary>Coclasse Shell Link de Windows, créée par CreateShortcut.</summary>
        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink
        {
        }
    }
}

/*
 * Reads the command line into a mode and a desktop-shortcut flag. It stops if any listed library
 * sits beside the installer, then loads the embedded theme and hands control to the SetupUi
 * window. Main returns 2 for unrecognised arguments, 3 for a suspicious library, and 0 once the
 * window closes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Markup;

namespace TalsaLor
{
    public static class Program
    {
        /// <summary>Bibliothèques qu'un tiers pourrait déposer à côté de l'installateur pour en détourner le chargement : leur présence arrête l'installation.</summary>
        private static readonly string[] HijackDlls = {
            // noms résolus par la recherche de bibliothèques de Windows
            "mscoree.dll", "mscoreei.dll", "clr.dll", "version.dll", "uxtheme.dll", "dwmapi.dll",
            "cryptsp.dll", "cryptbase.dll", "profapi.dll", "userenv.dll", "winmm.dll", "dbghelp.dll",
            "wtsapi32.dll", "propsys.dll", "secur32.dll", "sspicli.dll",
            // WPF et rendu
            "wpfgfx_v0400.dll", "presentationnative_v0400.dll", "d3d9.dll", "d3dcompiler_47.dll", "textshaping.dll",
            "urlmon.dll", "iertutil.dll" };

        [DllImport("kernel32.dll")]
        private static extern bool SetDefaultDllDirectories(uint mask);

        /// <summary>
        /// WPF windows need a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Aucune bibliothèque résolue depuis le dossier courant, jamais
            try { SetDefaultDllDirectories(0x00000800); } catch (Exception) { }

            string mode = "install";
            bool desktop = true;
            // "/uninstall" is accepted only on its own; "/uninstall x" falls through to the last
            // branch and returns 2.
            if (args.Length == 1 && args[0] == "/uninstall")
            {
                mode = "uninstall";
            }
            else if (args.Length >= 1 && args[0] == "/allusers")
            {
                mode = "allusers";
                // Only an exact second argument "/nodesktop" turns the shortcut off: "/allusers"
                // gives true and "/allusers /nodesktop" gives false. Any arguments after the
                // second are ignored.
                desktop = args.Length <= 1 || args[1] != "/nodesktop";
            }
            else if (args.Length > 0)
            {
                MessageBox.Show("Arguments non reconnus.", Installer.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return 2;
            }

            // This is the installer's own folder, not the current directory, because that is where
            // a planted library would be loaded from.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            foreach (var f in HijackDlls)
                if (File.Exists(Path.Combine(dir, f)))
                {
                    MessageBox.Show(
                        "Le fichier « " + f + " » se trouve à côté de l'installateur. Il pourrait servir à "
                        + "détourner l'installation.\n\nPar précaution, déplacez l'installateur dans un dossier vide puis relancez-le.",
                        "Oblivio — alerte de sécurité", MessageBoxButton.OK, MessageBoxImage.Stop);
                    return 3;
                }

            // With OnMainWindowClose, Run returns when ui.Window closes, and Main then returns 0.
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            // Thème DALMEVIK embarqué dans l'exe, appliqué à toute l'interface
            using (Stream ts = Assembly.GetExecutingAssembly().GetManifestResourceStream("TalsaLor.Theme.xaml"))
                app.Resources = (ResourceDictionary)XamlReader.Load(ts);
            var ui = new SetupUi(mode, desktop);
            app.Run(ui.Window);
            return 0;
        }
    }
}

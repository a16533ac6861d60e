/*
 * Builds a one-window installer from an embedded XAML resource and moves it through welcome,
 * progress, done and uninstall pages. The constructor loads the XAML, binds named elements to
 * same-named capitalized fields by reflection and wires events; on Loaded it plays the intro, then
 * Begin picks a flow from the mode string. Install and uninstall both hand a list of labelled
 * actions to Run, which runs them in order on worker threads while animating step rows, a progress
 * bar and rotating messages, and stops at the first failure. The busy flag, set only inside Run,
 * blocks closing, while updating, existingScope and installedDir carry the detected installation
 * to UpdatePath, StartInstall, the launch button and OnClosing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace TalsaLor {
    /// <summary>Construit l'interface à la volée : une seule fenêtre qui passe de « Bienvenue » à « Terminé » en douceur.</summary>
    public sealed class SetupUi {

        /// <summary>
        /// Root window, assigned directly from the XAML load rather than through the reflection
        /// binding loop.
        /// </summary>
        public readonly Window Window;
        /// <summary>
        /// Compared in Begin with "allusers", "install" and "uninstall"; any other value makes
        /// Begin do nothing, and Elevate closes the window on failure only when this is
        /// "uninstall".
        /// </summary>
        private readonly string mode;
        /// <summary>
        /// Used only by the "allusers" path, where it replaces the desktop checkbox as the shortcut
        /// choice.
        /// </summary>
        private readonly bool desktopFromArgs;

        // ---------- Éléments de l'arbre visuel ----------
        private Border Shell, DragArea, Badge, DoneBadge, DoneTip, ErrorBox, DataWarn;
        private Polyline LogoLine;
        private Ellipse N1, N2, N3, N4, N5, Dot1, Dot2, Dot3;
        private TextBlock Lbl1, Lbl2, Lbl3, InstallPath, ProgOverline, ProgTitle, ProgMessage, ErrorText,
                          DoneTitle, DoneText, WelcomeOverline, WelcomeTitle, WelcomeText, BtnInstallLabel;
        private StackPanel ScopePanel;
        private Grid PageWelcome, PageProgress, PageDone, PageUninstall;
        private RadioButton OptUser, OptMachine;
        private CheckBox OptDesktop, KeepData;
        private Button BtnX, BtnCancel, BtnInstall, BtnErrClose, BtnClose, BtnLaunch, BtnKeep, BtnUninstall;
        private ProgressBar ProgBar;
        private StackPanel StepList;
        private Canvas Confetti;

        /// <summary>
        /// busy is true only while Run executes; uninstalled is set after a successful uninstall
        /// and triggers self-deletion on close; updating is set by ConfigureUpdate when an existing
        /// installation is found and locks the scope.
        /// </summary>
        private bool busy, uninstalled, updating;
        /// <summary>
        /// Directory used by the launch button and by self-deletion; set by Begin in uninstall
        /// mode, by ConfigureUpdate, by RunInstall and by StartUninstall.
        /// </summary>
        private string installedDir;
        /// <summary>
        /// Only read while updating is true, and ConfigureUpdate sets both together, so the User
        /// default never reaches an install.
        /// </summary>
        private InstallScope existingScope = InstallScope.User;
        /// <summary>
        /// Replaced by each Run call and stopped in its finally block.
        /// </summary>
        private DispatcherTimer messageTimer;

        public SetupUi(string mode, bool desktop) {
            this.mode = mode;
            this.desktopFromArgs = desktop;

            // The resource name must match the embedded XAML's manifest name; if it is absent the
            // stream is null and loading fails.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("TalsaLor.SetupWindow.xaml"))
                Window = (Window)XamlReader.Load(s);

            // Relie chaque élément nommé du XAML à un champ homonyme.
            foreach (FieldInfo field in GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)) {
                // Only DependencyObject-typed fields are candidates, so the timer, strings, bools
                // and the scope enum are skipped.
                if (!typeof(DependencyObject).IsAssignableFrom(field.FieldType)) continue;
                // The uppercase rule separates XAML-bound fields from private state such as busy
                // or mode.
                if (!char.IsUpper(field.Name[0]) || field.Name == "Window") continue;
                object obj = Window.FindName(field.Name);
                // A field without a matching element aborts construction with the field's name, so
                // renaming one side without the other fails at startup instead of later as a null
                // reference.
                if (obj == null) throw new InvalidOperationException("Élément manquant : " + field.Name);
                field.SetValue(this, obj);
            }

            try {
                // The font is looked up through a pack URI relative to the application; any
                // failure is swallowed and the window keeps the font set by the XAML.
                Window.FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./fonts/#Montserrat");
            } catch (Exception) { }

            // DragMove throws InvalidOperationException when the left button is no longer pressed,
            // so that case is ignored rather than crashing the window.
            DragArea.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { try { Window.DragMove(); } catch (InvalidOperationException) { } };
            // Escape and the title-bar button check busy themselves; the other close buttons call
            // Close directly and rely on OnClosing cancelling while busy.
            Window.KeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Escape && !busy) Window.Close(); };
            Window.Closing += OnClosing;
            BtnX.Click += delegate { if (!busy) Window.Close(); };
            BtnCancel.Click += delegate { Window.Close(); };
            BtnClose.Click += delegate { Window.Close(); };
            BtnErrClose.Click += delegate { Window.Close(); };
            BtnKeep.Click += delegate { Window.Close(); };
            // Each scope change refreshes the displayed path; in update mode UpdatePath ignores
            // the radios and shows installedDir.
            OptUser.Checked += delegate { UpdatePath(); };
            OptMachine.Checked += delegate { UpdatePath(); };
            // The data warning is visible exactly when the uninstall will also remove the user's
            // data.
            KeepData.Checked += delegate { DataWarn.Visibility = Visibility.Collapsed; };
            KeepData.Unchecked += delegate { DataWarn.Visibility = Visibility.Visible; };
            BtnInstall.Click += delegate { StartInstall(); };
            BtnUninstall.Click += delegate { StartUninstall(); };
            BtnLaunch.Click += delegate {
                // installedDir here is the directory set by RunInstall; a launch error is
                // reported, but the window closes either way.
                try { Installer.LaunchUnelevated(installedDir); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Oblivio"); }
                Window.Close();
            };

            // Set before Begin runs, so ConfigureUpdate can replace it with the update overline.
            WelcomeOverline.Text = "INSTALLATION · VERSION " + Installer.Version;
            // The initial path follows whichever scope radio the XAML checks by default.
            UpdatePath();

            // Intro runs before Begin, so in "allusers" mode the install starts while the intro
            // animations are still playing.
            Window.Loaded += delegate { Intro(); Begin(); };
        }

        // ---------- Démarrage selon le mode ----------
        private void Begin() {
            // "allusers" is the argument StartInstall passes when it relaunches elevated; it skips
            // the welcome page and installs machine-wide at once.
            if (mode == "allusers") { RunInstall(InstallScope.Machine, desktopFromArgs); return; }
            // "install" keeps the welcome page and only rewrites it when an existing installation
            // is found.
            if (mode == "install") { ConfigureUpdate(); return; }
            if (mode == "uninstall") {
                InstallScope scope;
                installedDir = Installer.FindInstalled(out scope);
                // A null directory means no installation was detected, so there is nothing to
                // uninstall and the window closes after the notice.
                if (installedDir == null) {
                    MessageBox.Show("Oblivio n'est pas installé sur ce compte.", "Oblivio",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    Window.Close(); return;
                }
                // A machine-wide installation needs elevation, so the process relaunches itself
                // with /uninstall; if elevation fails, Elevate closes this window because the mode
                // is "uninstall".
                if (scope == InstallScope.Machine && !Installer.IsElevated) { Elevate("/uninstall"); return; }
                Show(PageUninstall);
            }
        }

        private void UpdatePath() {
            // In update mode the shown path is the detected directory, not TargetDir for the
            // radios, so the user sees where the files will actually be replaced.
            InstallScope scope = updating ? existingScope
                : (OptMachine.IsChecked == true ? InstallScope.Machine : InstallScope.User);
            InstallPath.Text = "Emplacement : " + (updating ? installedDir : Installer.TargetDir(scope));
        }

        private void ConfigureUpdate() {
            InstallScope scope;
            string dir = Installer.FindInstalled(out scope);
            // With nothing installed the welcome page stays in fresh-install form with the scope
            // choice visible.
            if (dir == null) return;
            updating = true;
            existingScope = scope;
            installedDir = dir;
            // An unreadable installed version becomes "?", which is passed as is to the comparison
            // and the texts.
            string installedVersion = Installer.InstalledVersion(dir) ?? "?";
            // The texts below treat a negative result as installed-older (update), zero as the
            // same version (reinstall) and positive as installed-newer (downgrade).
            int cmp = Installer.CompareVersions(installedVersion, Installer.Version);

            // The scope choice is hidden because StartInstall reuses existingScope while updating.
            ScopePanel.Visibility = Visibility.Collapsed;
            WelcomeOverline.Text = "MISE À JOUR";
            if (cmp < 0) {
                WelcomeTitle.Text = "Mettre à jour Oblivio";
                WelcomeText.Text = "Version installée " + installedVersion + " → nouvelle version " + Installer.Version +
                    ". Vos réglages, votre clé de coffre, le journal et vos suppressions automatiques sont conservés.";
                BtnInstallLabel.Text = "Mettre à jour";
            } else if (cmp == 0) {
                WelcomeTitle.Text = "Réinstaller Oblivio";
                WelcomeText.Text = "La version " + installedVersion + " est déjà installée. La réinstaller remet le programme à neuf " +
                    "sans toucher à vos réglages, à votre clé, au journal ni aux planifications.";
                BtnInstallLabel.Text = "Réinstaller";
            } else {
                WelcomeTitle.Text = "Revenir à la version " + Installer.Version + " ?";
                WelcomeText.Text = "La version installée (" + installedVersion + ") est plus récente que celle de cet installateur (" +
                    Installer.Version + "). Continuer remplacera le programme par cette version plus ancienne. Vos données sont conservées.";
                BtnInstallLabel.Text = "Remplacer";
            }
            // Called after updating and installedDir are set, so the path now shows the existing
            // directory.
            UpdatePath();
        }

        // ---------- Pages ----------
        private void Show(Grid page) {
            // Every page other than the target is collapsed, and each call replays the slide-in
            // and fade, even when the page is already shown.
            Grid[] all = { PageWelcome, PageProgress, PageDone, PageUninstall };
            foreach (Grid g in all) g.Visibility = g == page ? Visibility.Visible : Visibility.Collapsed;
            // A new transform is created on each call so the slide always starts 24 px to the
            // right.
            TranslateTransform move = new TranslateTransform(24, 0);
            page.RenderTransform = move;
            move.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(24, 0, Ms(420)) { EasingFunction = EaseOut });
            page.BeginAnimation(Grid.OpacityProperty, new DoubleAnimation(0, 1, Ms(320)));
        }

        /// <summary>
        /// Marks the first n of the three phase markers as active; for example, Phase(2) activates
        /// indices 0 and 1 and greys index 2. Run uses 2 and the finished pages use 3.
        /// </summary>
        private void Phase(int n) {
            Ellipse[] d = { Dot1, Dot2, Dot3 };
            TextBlock[] l = { Lbl1, Lbl2, Lbl3 };
            for (int i = 0; i < 3; i++) {
                d[i].Fill = Brush(i < n ? "#6B5BD6" : "#CFC7F2");
                l[i].Foreground = Brush(i < n ? "#2B2723" : "#A29B93");
            }
        }

        // ---------- Animations ----------
        private void Intro() {
            // The casts here and below require the XAML to give Shell, Badge and the nodes a
            // ScaleTransform as their RenderTransform, or they throw InvalidCastException.
            ScaleTransform s = (ScaleTransform)Shell.RenderTransform;
            // One animation instance drives both axes, so the scale stays uniform.
            DoubleAnimation pop = new DoubleAnimation(0.94, 1, Ms(520)) {
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 }
            };
            s.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            s.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
            Shell.BeginAnimation(Border.OpacityProperty, new DoubleAnimation(0, 1, Ms(300)));

            ScaleTransform bs = (ScaleTransform)Badge.RenderTransform;
            // The badge starts 150 ms after load, while the shell is still fading in.
            DoubleAnimation badge = new DoubleAnimation(0, 1, Ms(700)) {
                BeginTime = TimeSpan.FromMilliseconds(150),
                EasingFunction = new ElasticEase { Oscillations = 1, Springiness = 4 }
            };
            bs.BeginAnimation(ScaleTransform.ScaleXProperty, badge);
            bs.BeginAnimation(ScaleTransform.ScaleYProperty, badge);

            // Animating the dash offset from 20 to 0 draws the line in, starting at 450 ms.
            LogoLine.BeginAnimation(Shape.StrokeDashOffsetProperty,
                new DoubleAnimation(20, 0, Ms(900)) { BeginTime = TimeSpan.FromMilliseconds(450), EasingFunction = EaseOut });

            Ellipse[] nodes = { N1, N2, N3, N4, N5 };
            // Node i starts at 500 + 170·i ms, so N1 starts at 500 ms and N5 at 1180 ms.
            for (int i = 0; i < nodes.Length; i++) {
                ScaleTransform ns = (ScaleTransform)nodes[i].RenderTransform;
                DoubleAnimation a = new DoubleAnimation(0, 1, Ms(420)) {
                    BeginTime = TimeSpan.FromMilliseconds(500 + i * 170),
                    EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 1.2 }
                };
                ns.BeginAnimation(ScaleTransform.ScaleXProperty, a);
                ns.BeginAnimation(ScaleTransform.ScaleYProperty, a);
            }
        }

        /// <summary>
        /// Pulse(true) replaces the intro animations on the nodes with an endless loop;
        /// Pulse(false) removes them and sets the base scale to 1 so the nodes settle at full size.
        /// </summary>
        private void Pulse(bool on) {
            Ellipse[] nodes = { N1, N2, N3, N4, N5 };
            for (int i = 0; i < nodes.Length; i++) {
                ScaleTransform s = (ScaleTransform)nodes[i].RenderTransform;
                if (!on) {
                    s.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    s.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    s.ScaleX = s.ScaleY = 1;
                    continue;
                }
                // Each 1.5 s cycle grows to 1.45 by 18 % (270 ms), returns to 1.0 by 40 % (600 ms)
                // and then rests; node i is offset by 140·i ms, giving a wave across the nodes.
                DoubleAnimationUsingKeyFrames a = new DoubleAnimationUsingKeyFrames {
                    Duration = Ms(1500),
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = TimeSpan.FromMilliseconds(i * 140)
                };
                a.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromPercent(0)));
                a.KeyFrames.Add(new EasingDoubleKeyFrame(1.45, KeyTime.FromPercent(0.18), new QuadraticEase { EasingMode = EasingMode.EaseOut }));
                a.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromPercent(0.4), new QuadraticEase { EasingMode = EasingMode.EaseIn }));
                a.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromPercent(1)));
                s.BeginAnimation(ScaleTransform.ScaleXProperty, a);
                s.BeginAnimation(ScaleTransform.ScaleYProperty, a);
            }
        }

        /// <summary>
        /// Spawns 120 pieces; rnd.Next(3) returns 0, 1 or 2, so about two thirds are rounded
        /// rectangles and one third circles.
        /// </summary>
        private void Celebrate() {
            Random rnd = new Random();
            // Positions come from the canvas's current rendered size.
            double w = Confetti.ActualWidth, h = Confetti.ActualHeight;
            string[] cols = { "#7C3AED", "#A855F7", "#C4B5FD", "#6D28D9", "#34D399", "#FBBF24", "#F472B6" };
            for (int i = 0; i < 120; i++) {
                Shape p = rnd.Next(3) != 0
                    ? (Shape)new Rectangle { Width = 5 + rnd.Next(5), Height = 9 + rnd.Next(7), RadiusX = 1.5, RadiusY = 1.5 }
                    : new Ellipse { Width = 7, Height = 7 };
                p.Fill = Brush(cols[rnd.Next(cols.Length)]);
                RotateTransform rot = new RotateTransform(rnd.Next(360));
                p.RenderTransform = rot;
                p.RenderTransformOrigin = new Point(0.5, 0.5);
                // Pieces start 64 % across and 30 % down, jittered by ±40 px horizontally; with a
                // width of 500, x0 falls between 280 and 360.
                double x0 = w * 0.64 + rnd.NextDouble() * 80 - 40, y0 = h * 0.30;
                Canvas.SetLeft(p, x0); Canvas.SetTop(p, y0);
                Confetti.Children.Add(p);

                // A random angle and a distance of 110 to 390 px give the horizontal travel
                // cos(a)·dist.
                double a = rnd.NextDouble() * Math.PI * 2;
                double dist = 110 + rnd.NextDouble() * 280;
                TimeSpan dur = TimeSpan.FromSeconds(1.7 + rnd.NextDouble() * 1.4);
                p.BeginAnimation(Canvas.LeftProperty, new DoubleAnimation(x0, x0 + Math.Cos(a) * dist, dur)
                    { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
                DoubleAnimationUsingKeyFrames fall = new DoubleAnimationUsingKeyFrames { Duration = dur };
                // Vertically each piece first rises by |sin a|·dist·0.9 at 28 % of its time, then
                // falls to 30 px below the canvas; for a = π/2 and dist = 200 it peaks 180 px
                // above its start.
                fall.KeyFrames.Add(new EasingDoubleKeyFrame(y0 - Math.Abs(Math.Sin(a)) * dist * 0.9, KeyTime.FromPercent(0.28),
                    new QuadraticEase { EasingMode = EasingMode.EaseOut }));
                fall.KeyFrames.Add(new EasingDoubleKeyFrame(h + 30, KeyTime.FromPercent(1),
                    new QuadraticEase { EasingMode = EasingMode.EaseIn }));
                p.BeginAnimation(Canvas.TopProperty, fall);
                // rnd.Next(540) yields 0 to 539, so each piece turns by 360 to 899 degrees.
                rot.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(rot.Angle, rot.Angle + 360 + rnd.Next(540), dur));
                // Each piece fades over the last 0.5 s of its own duration; the shortest duration
                // is 1.7 s, so fades begin no earlier than 1.2 s.
                p.BeginAnimation(Shape.OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.5)) { BeginTime = dur - TimeSpan.FromSeconds(0.5) });
            }
            // Pieces last at most 1.7 + 1.4 = 3.1 s, so clearing at 3.6 s removes them after every
            // animation has ended.
            DispatcherTimer clear = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.6) };
            clear.Tick += delegate { clear.Stop(); Confetti.Children.Clear(); };
            clear.Start();

            ScaleTransform bs = (ScaleTransform)DoneBadge.RenderTransform;
            // The done badge springs from 30 % size with the same elastic shape as the welcome
            // badge.
            DoubleAnimation t = new DoubleAnimation(0.3, 1, Ms(650)) { EasingFunction = new ElasticEase { Oscillations = 1, Springiness = 4 } };
            bs.BeginAnimation(ScaleTransform.ScaleXProperty, t);
            bs.BeginAnimation(ScaleTransform.ScaleYProperty, t);
        }

        // ---------- Installation ----------
        private void StartInstall() {
            // While updating, the existing scope wins over the hidden radio buttons.
            bool machine = updating ? existingScope == InstallScope.Machine : OptMachine.IsChecked == true;
            if (machine && !Installer.IsElevated) {
                // A machine-wide install without elevation relaunches the program with /allusers,
                // and /nodesktop is added when the desktop shortcut is unchecked; this process
                // then closes.
                Elevate("/allusers" + (OptDesktop.IsChecked == true ? "" : " /nodesktop"));
                return;
            }
            // Per-user installs, or machine installs already elevated, run in this process.
            RunInstall(machine ? InstallScope.Machine : InstallScope.User, OptDesktop.IsChecked == true);
        }

        private void Elevate(string args) {
            try {
                // Shell execution with the "runas" verb starts the same executable with an
                // elevation request; the window closes only after the start succeeds.
                Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, args) { UseShellExecute = true, Verb = "runas" });
                Window.Close();
            } catch (System.ComponentModel.Win32Exception ex) {
                // 1223 : l'utilisateur a refusé UAC.
                if (ex.NativeErrorCode != 1223) MessageBox.Show(ex.Message, "Oblivio");
                // In uninstall mode no page is shown yet, so the window closes; in install mode
                // the welcome page stays open for another attempt.
                if (mode == "uninstall") Window.Close();
            }
        }

        private async void RunInstall(InstallScope scope, bool desktop) {
            string dir = Installer.TargetDir(scope);
            // installedDir is set before the steps run so the launch button and a later relaunch
            // target the new directory.
            installedDir = dir;
            // Checked before the steps run because one of them closes the running program.
            bool wasRunning = Installer.AppRunning(); // relancée en fin d'opération

            // Run executes these in order and stops at the first exception; the stop step throws
            // when StopRunningApp reports failure, so no files are copied over a running program.
            var steps = new List<Tuple<string, Action>> {
                Tuple.Create("Vérifier l'empreinte du programme", (Action)Installer.VerifyPayload),
                Tuple.Create("Fermer Oblivio s'il est ouvert",
                             (Action)delegate { if (!Installer.StopRunningApp(15000))
                                                    throw new InvalidOperationException("Oblivio est toujours ouvert. Quittez-le (clic droit sur son icône près de l'horloge › Quitter), puis relancez."); }),
                Tuple.Create("Copier les fichiers", (Action)delegate { Installer.CopyFiles(dir); }),
                Tuple.Create("Associer les documents chiffrés .myv", (Action)delegate { Installer.Associate(scope, dir); }),
                Tuple.Create("Créer les raccourcis", (Action)delegate { Installer.Shortcuts(scope, dir, desktop); }),
                Tuple.Create("Inscrire dans « Applications installées »", (Action)delegate { Installer.Register(scope, dir); }),
                Tuple.Create("Reprendre l'installation précédente", (Action)delegate { Installer.RemoveLegacyInstall(scope, dir); }),
            };
            // Messages rotate every 1300 ms on their own timer, independent of which step is
            // running.
            string[] quips = {
                "On vérifie que rien n'a été modifié en route…",
                "On pose les fondations…",
                "On apprend à Windows à reconnaître vos coffres…",
                "On range les raccourcis à portée de clic…",
                "On briefe le robot RGPD…",
                "On fait suivre l'ancienne installation…"
            };
            bool ok = await Run(steps, quips, updating ? "MISE À JOUR EN COURS" : "INSTALLATION EN COURS", "On s'occupe de tout…");
            // On failure Run has already shown the error on the progress page, which stays
            // visible.
            if (!ok) return;

            Phase(3);
            // Only updates replace the done texts; a fresh install keeps those from the XAML.
            if (updating) {
                DoneTitle.Text = "Mise à jour terminée";
                DoneText.Text = "Oblivio est à jour en version " + Installer.Version +
                    ". Vos réglages, votre clé, le journal et vos suppressions automatiques ont été conservés.";
            }
            Show(PageDone);
            Celebrate();
            // Relaunch failures are ignored because the install itself has succeeded.
            if (wasRunning) { try { Installer.LaunchUnelevated(dir); } catch (Exception) { } }
            BtnLaunch.Focus();
        }

        // ---------- Désinstallation ----------
        private async void StartUninstall() {
            InstallScope scope;
            // The installation is looked up again at click time; if it has vanished, the window
            // simply closes.
            string dir = Installer.FindInstalled(out scope);
            if (dir == null) { Window.Close(); return; }
            bool keep = KeepData.IsChecked == true;

            // Unlike install, uninstall does not stop the running program; it asks the user to
            // quit it and stays on the uninstall page.
            if (Installer.AppRunning()) {
                MessageBox.Show("Oblivio est ouvert. Quittez-le (clic droit sur son icône près de l'horloge › Quitter), puis réessayez.",
                    "Oblivio", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A single step, whose label and whether user data is kept both follow the checkbox.
            var steps = new List<Tuple<string, Action>> {
                Tuple.Create(keep ? "Retirer le programme (vos réglages et votre clé sont conservés)"
                                  : "Retirer le programme, la clé et le journal",
                             (Action)delegate { Installer.Uninstall(scope, dir, keep); })
            };
            bool ok = await Run(steps, new[] { "On range tout, soigneusement…" }, "DÉSINSTALLATION", "On fait place nette…");
            if (!ok) return;

            // Together with installedDir, this makes OnClosing schedule deletion of the directory.
            uninstalled = true;
            installedDir = dir;
            DoneTitle.Text = "À bientôt !";
            DoneText.Text = "Oblivio a été désinstallé. Vos coffres restent chiffrés : gardez précieusement votre fichier de secours et son code.";
            // The tip and the launch button make no sense once the program is gone.
            DoneTip.Visibility = Visibility.Collapsed;
            BtnLaunch.Visibility = Visibility.Collapsed;
            Phase(3);
            Show(PageDone);
        }

        // ---------- Exécution animée d'une liste d'actions ----------
        private async Task<bool> Run(List<Tuple<string, Action>> steps, string[] quips, string overline, string title) {
            // Closing stays blocked from here until the finally block, including through
            // OnClosing.
            busy = true;
            BtnX.IsEnabled = false;
            Phase(2);
            ProgOverline.Text = overline;
            ProgTitle.Text = title;
            Show(PageProgress);
            Pulse(true);

            int quip = 0;
            // Callers must pass at least one message, since the first one is shown immediately.
            ProgMessage.Text = quips[0];
            messageTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1300) };
            messageTimer.Tick += delegate {
                // The index wraps with modulo; with a single message the timer keeps re-fading the
                // same text.
                quip = (quip + 1) % quips.Length;
                Swap(ProgMessage, quips[quip]);
            };
            messageTimer.Start();

            // Clears rows left from an earlier run.
            StepList.Children.Clear();
            try {
                for (int i = 0; i < steps.Count; i++) {
                    TextBlock icon;
                    StepList.Children.Add(StepRow(steps[i].Item1, out icon));
                    SetRunning(icon);
                    Stopwatch watch = Stopwatch.StartNew();
                    try {
                        // Each action runs on a thread-pool thread so the animations keep running;
                        // awaiting it brings any exception back to the UI thread.
                        await Task.Run(steps[i].Item2);
                    } catch (Exception ex) {
                        SetFailed(icon);
                        // Access errors get a prefix; returning false still runs the finally
                        // block, so the window becomes closable and the error box stays.
                        Fail(ex is UnauthorizedAccessException ? "Accès refusé : " + ex.Message : ex.Message);
                        return false;
                    }
                    // For example, a step that took 200 ms waits another 450 ms; one that took 650
                    // ms or more does not wait.
                    int wait = 650 - (int)watch.ElapsedMilliseconds;       // un rythme régulier, sans précipitation
                    if (wait > 0) await Task.Delay(wait);
                    SetDone(icon);
                    // Progress moves to (i + 1) / count, so with 7 steps it reaches 3/7 ≈ 0.43
                    // after the third and exactly 1 after the last.
                    ProgBar.BeginAnimation(ProgressBar.ValueProperty, new DoubleAnimation((i + 1.0) / steps.Count, Ms(380)) { EasingFunction = EaseOut });
                }
                // A short pause lets the last checkmark and the progress bar finish before the
                // caller switches pages.
                await Task.Delay(450);
                return true;
            } finally {
                // Runs on success, on failure and on any other exception, restoring the buttons
                // and stopping the pulse and message rotation.
                messageTimer.Stop();
                Pulse(false);
                busy = false;
                BtnX.IsEnabled = true;
            }
        }

        private void Fail(string message) {
            // The progress page stays visible; only the error box and its close button appear.
            ProgTitle.Text = "Oups, on s'arrête là";
            ProgMessage.Text = "Rien n'a été laissé à moitié : vous pouvez relancer l'installateur à tout moment.";
            ErrorText.Text = message;
            ErrorBox.Visibility = Visibility.Visible;
            BtnErrClose.Visibility = Visibility.Visible;
        }

        // ---------- Lignes d'étapes ----------
        private Grid StepRow(string text, out TextBlock icon) {
            // Each row starts invisible and 8 px low, then slides and fades in as it is added.
            Grid row = new Grid { Margin = new Thickness(0, 0, 0, 12), Opacity = 0 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            Border disc = new Border {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Background = Brush("#F5F3FF"), Margin = new Thickness(0, 0, 12, 0)
            };
            // The "Icons" resource must exist in the window's resources, or FindResource throws;
            // the RotateTransform is created here because SetRunning, SetDone and SetFailed cast
            // to it.
            icon = new TextBlock {
                FontFamily = (FontFamily)Window.FindResource("Icons"), FontSize = 12, Foreground = Brush("#7C3AED"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform()
            };
            disc.Child = icon;
            TextBlock label = new TextBlock {
                Text = text, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Brush("#1F2937"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(label, 1);
            row.Children.Add(disc);
            row.Children.Add(label);
            TranslateTransform move = new TranslateTransform(0, 8);
            row.RenderTransform = move;
            move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, 0, Ms(300)) { EasingFunction = EaseOut });
            row.BeginAnimation(Grid.OpacityProperty, new DoubleAnimation(0, 1, Ms(260)));
            return row;
        }

        private static void SetRunning(TextBlock icon) {
            // The icon spins until SetDone or SetFailed removes the animation.
            icon.Text = "\uE895"; // ArrowClockwise
            ((RotateTransform)icon.RenderTransform).BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
        }

        /// <summary>
        /// icon.Parent is cast to Border because StepRow puts the icon inside the disc.
        /// </summary>
        private void SetDone(TextBlock icon) {
            ((RotateTransform)icon.RenderTransform).BeginAnimation(RotateTransform.AngleProperty, null);
            ((RotateTransform)icon.RenderTransform).Angle = 0;
            icon.Text = "\uE73E"; // Checkmark
            icon.Foreground = Brush("#FFFFFF");
            ((Border)icon.Parent).Background = Brush("#059669");
            // A fresh scale transform pops the disc from half size to full.
            ScaleTransform s = new ScaleTransform();
            ((Border)icon.Parent).RenderTransformOrigin = new Point(0.5, 0.5);
            ((Border)icon.Parent).RenderTransform = s;
            DoubleAnimation pop = new DoubleAnimation(0.5, 1, Ms(420)) {
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 1.0 }
            };
            s.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            s.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
        }

        /// <summary>
        /// Same reset as SetDone, with the failure glyph and no pop.
        /// </summary>
        private void SetFailed(TextBlock icon) {
            ((RotateTransform)icon.RenderTransform).BeginAnimation(RotateTransform.AngleProperty, null);
            ((RotateTransform)icon.RenderTransform).Angle = 0;
            icon.Text = "\uE711"; // Cancel
            icon.Foreground = Brush("#FFFFFF");
            ((Border)icon.Parent).Background = Brush("#DC2626");
        }

        /// <summary>
        /// Fades the text out over 160 ms, changes it only when the fade completes, then fades in
        /// over 220 ms; both animations start from the current opacity.
        /// </summary>
        private static void Swap(TextBlock t, string text) {
            DoubleAnimation fade = new DoubleAnimation(0, Ms(160));
            fade.Completed += delegate {
                t.Text = text;
                t.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, Ms(220)));
            };
            t.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        // ---------- Fermeture ----------
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e) {
            if (busy) { e.Cancel = true; return; }                       // on ne part pas en cours de route
            // Self-deletion is scheduled only after a successful uninstall; any error is swallowed
            // so the window still closes.
            if (uninstalled && installedDir != null) {
                try { Installer.ScheduleSelfDelete(installedDir); } catch (Exception) { }
            }
        }

        // ---------- Utilitaires ----------
        private static readonly IEasingFunction EaseOut = new CubicEase { EasingMode = EasingMode.EaseOut };
        /// <summary>
        /// Converts a millisecond count into a WPF Duration for the animations.
        /// </summary>
        private static Duration Ms(int ms) { return new Duration(TimeSpan.FromMilliseconds(ms)); }
        /// <summary>
        /// Parses a color string into a new brush on each call; an unparsable string makes the
        /// converter throw.
        /// </summary>
        private static SolidColorBrush Brush(string hex) { return (SolidColorBrush)new BrushConverter().ConvertFromString(hex); }
    }
}

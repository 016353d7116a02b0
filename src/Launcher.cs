/*
 * Builds a borderless WPF launcher window that checks a game install and starts the game through a
 * batch file that loads an add-on jar. ValidateInstall runs on load, after a folder is chosen and
 * from the mods dialog. It resolves the game folder, checks the batch, the jar and the game files
 * through Check and GameError, and asks ModRequirements for missing mods; the play button is
 * enabled only when none of these checks reports a problem. StartGame repeats those checks,
 * refuses to start if the game's own java.exe is already running, and waits for Steam through
 * SteamGate. It then activates the mods and runs the batch under the command shell with its output
 * redirected into WriteLog, which feeds a timestamped log and the LeaderboardRelay. The shared
 * launching flag blocks re-entry, folder changes, mod checks and closing until the Exited handler
 * or the failure path clears it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace KnoxActiv
{
    public class Launcher : Window
    {
        /// <summary>
        /// Base directory of the executable; the batch file, the add-on jar, the saved folder file,
        /// the logs and the preview image are all resolved against it.
        /// </summary>
        private readonly string home;
        /// <summary>
        /// Set by the --preview argument: StartGame returns at once, and the Loaded handler renders
        /// the window to a PNG and then closes it.
        /// </summary>
        private readonly bool preview;
        private TextBlock status, detail, version;
        private Button play, chooseFolder;
        private ZombieScene scene;
        private Process game;
        private StreamWriter log;
        private readonly object logLock = new object();
        /// <summary>
        /// True from the start of StartGame's try block until the Exited handler or the catch block
        /// clears it; Closing, ChooseGameFolder, StartGame and the mods button all check it.
        /// </summary>
        private bool launching;
        /// <summary>
        /// Reset at each launch so the "loaded" status is posted only once per run, on the first
        /// matching output line.
        /// </summary>
        private bool registered;
        private string logPath;
        /// <summary>
        /// Stays null until LoadGameFolder runs, which ValidateInstall triggers lazily; it can hold
        /// a path that fails GameError, and that path is then shown in the error text and the
        /// tooltip.
        /// </summary>
        private string gameDirectory;
        private string zomboidDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid");
        /// <summary>
        /// StartGame and ValidateInstall reach the Steam lookup through this field, while
        /// LoadGameFolder calls LocateSteam directly.
        /// </summary>
        private Func<string> locateSteam = LocateSteam;
        /// <summary>
        /// True when at least one process named steam exists; every handle returned is disposed
        /// before the result is returned.
        /// </summary>
        private Func<bool> steamRunning = () => { var processes = Process.GetProcessesByName("steam"); var present = processes.Length > 0; foreach (var process in processes) process.Dispose(); return present; };
        /// <summary>
        /// Starts as an empty array rather than null, so the Length checks in the click handlers
        /// work before the first validation.
        /// </summary>
        private RequiredMod[] missingMods = new RequiredMod[0];
        private LeaderboardRelay leaderboard;
        /// <summary>
        /// While true, each launch calls Retry on the new relay immediately after creating it.
        /// </summary>
        private bool replayReports = true;

        /// <summary>
        /// Parses a colour string such as "#101b1b" through BrushConverter; a string the converter
        /// cannot parse throws.
        /// </summary>
        private static Brush B(string c) { return (Brush)new BrushConverter().ConvertFromString(c); }
        private static TextBlock Text(string s, int size, string color)
        {
            return new TextBlock { Text = s, FontSize = size, Foreground = B(color), FontFamily = new FontFamily("Segoe UI"), TextWrapping = TextWrapping.Wrap };
        }
        /// <summary>
        /// Replaces the default template with a rounded Border whose background is template-bound
        /// to the button's Background. Later assignments, such as Transparent on the title-bar
        /// buttons, therefore still take effect. The new template has no triggers, so hover
        /// feedback comes only from the Opacity handlers below.
        /// </summary>
        private Button Button(string title, bool primary)
        {
            var b = new Button {
                Content = title, Height = 54, FontSize = 14, FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand, Background = B(primary ? "#c6d59c" : "#172725"),
                Foreground = B(primary ? "#15251f" : "#b5c5bc"), BorderThickness = new Thickness(0), Padding = new Thickness(18,0,18,0),
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            var t = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            t.VisualTree = border;
            b.Template = t;
            b.MouseEnter += (s,e) => { b.Opacity = .83; };
            b.MouseLeave += (s,e) => { b.Opacity = 1; };
            return b;
        }

        /// <summary>
        /// The whole layout is built in code. The root grid has three rows: a 50-pixel title bar,
        /// the main content and a 48-pixel footer. WindowStyle.None removes the system chrome, so
        /// the title bar grid has to provide dragging, minimize and close itself.
        /// </summary>
        public Launcher(bool isPreview)
        {
            home = AppDomain.CurrentDomain.BaseDirectory;
            preview = isPreview;
            Title = "KNOX ACTIV — The Island 2";
            Width = 1000; Height = 640;
            ResizeMode = ResizeMode.CanMinimize; WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle = WindowStyle.None; Background = B("#101b1b");
            FontFamily = new FontFamily("Segoe UI");
            // The icon is set only when the .ico file sits next to the executable; otherwise the
            // default icon is kept.
            if (File.Exists(Path.Combine(home, "Knox Activ.ico"))) Icon = BitmapFrame.Create(new Uri(Path.Combine(home, "Knox Activ.ico")));

            var root = new Grid { Background = B("#101b1b") };
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });
            Content = root;

            var bar = new Grid { Background = B("#0c1617") };
            bar.ColumnDefinitions.Add(new ColumnDefinition());
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
            root.Children.Add(bar);
            var barTitle = Text("◈   KNOX ACTIV", 13, "#b7c7bb");
            barTitle.FontWeight = FontWeights.SemiBold; barTitle.VerticalAlignment = VerticalAlignment.Center; barTitle.Margin = new Thickness(24,0,0,0);
            bar.Children.Add(barTitle);
            // DragMove may only be called while the left button is down, hence the ChangedButton
            // check.
            bar.MouseLeftButtonDown += (s,e) => { if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove(); };
            var min = Button("—", false); min.Height = 38; min.Background = Brushes.Transparent; Grid.SetColumn(min, 1); bar.Children.Add(min);
            min.Click += (s,e) => { WindowState = WindowState.Minimized; };
            var close = Button("×", false); close.Height = 38; close.Background = Brushes.Transparent; Grid.SetColumn(close, 2); bar.Children.Add(close);
            close.Click += (s,e) => Close();

            var content = new Grid();
            // The left column is fixed at 490 pixels for the scene, and the form column takes the
            // remaining width (510 of the 1000-pixel window).
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(490) });
            content.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetRow(content, 1); root.Children.Add(content);
            var visualPane = new Grid(); content.Children.Add(visualPane);
            scene = new ZombieScene(); visualPane.Children.Add(scene);
            // An angle of 90 runs the gradient from top to bottom, darkening the bottom 155 pixels
            // of the scene behind the caption text.
            var fade = new Border { Background = new LinearGradientBrush(Colors.Transparent, Color.FromRgb(0x09,0x15,0x15), 90), Height = 155, VerticalAlignment = VerticalAlignment.Bottom };
            visualPane.Children.Add(fade);
            var cap = new StackPanel { Margin = new Thickness(30,0,24,28), VerticalAlignment = VerticalAlignment.Bottom };
            visualPane.Children.Add(cap);
            var eyebrow = Text("THE ISLAND 2", 12, "#b7cca4"); eyebrow.FontWeight = FontWeights.Bold; cap.Children.Add(eyebrow);
            var line1 = Text("L’île vous attend.", 29, "#edf0e5"); line1.Margin = new Thickness(0,6,0,0); cap.Children.Add(line1);
            cap.Children.Add(Text("Un pas de plus vers la survie.", 13, "#97aaa0"));

            var form = new StackPanel { Margin = new Thickness(40,35,40,20) };
            Grid.SetColumn(form, 1); content.Children.Add(form);
            var project = Text("PROJECT ZOMBOID  /  SOLO & COOP", 11, "#829a90"); project.FontWeight = FontWeights.SemiBold; form.Children.Add(project);
            var knox = Text("KNOX", 60, "#edf0e5"); knox.FontWeight = FontWeights.Bold; knox.Margin = new Thickness(-3,8,0,0); form.Children.Add(knox);
            var activ = Text("A C T I V", 22, "#b9cd9e"); activ.Margin = new Thickness(0,-6,0,14); form.Children.Add(activ);
            form.Children.Add(Text("Votre point de départ pour The Island 2.\nKnox vous accompagne dès le lancement.", 14, "#9eafa6"));

            var statusBox = new Border { Background = B("#152624"), CornerRadius = new CornerRadius(6), Padding = new Thickness(17), Margin = new Thickness(0,24,0,20) };
            var boxStack = new StackPanel(); statusBox.Child = boxStack; form.Children.Add(statusBox);
            status = Text("●  Vérification du campement…", 14, "#c2d49e"); status.FontWeight = FontWeights.SemiBold; boxStack.Children.Add(status);
            // MinHeight keeps the status box from changing height when detail is empty or holds a
            // single line.
            detail = Text("", 12, "#8ca397"); detail.Margin = new Thickness(0,7,0,0); detail.MinHeight = 34; boxStack.Children.Add(detail);
            play = Button("JOUER AVEC KNOX     →", true); form.Children.Add(play);
            play.Click += (s,e) => StartGame();
            var utilityRow = new Grid { Margin = new Thickness(0,12,0,0) };
            utilityRow.ColumnDefinitions.Add(new ColumnDefinition());
            utilityRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            utilityRow.ColumnDefinitions.Add(new ColumnDefinition());
            form.Children.Add(utilityRow);
            var logsButton = Button("Journaux", false); logsButton.Height = 36; utilityRow.Children.Add(logsButton);
            logsButton.Click += (s,e) => OpenLogs();
            chooseFolder = Button("Choisir le jeu…", false); chooseFolder.Height = 36; Grid.SetColumn(chooseFolder, 2); utilityRow.Children.Add(chooseFolder);
            chooseFolder.Click += (s,e) => ChooseGameFolder();
            var scoreboard = Button("CLASSEMENT DES EXTRACTIONS   ↗", false); scoreboard.Height = 28; scoreboard.FontSize = 10; scoreboard.Margin = new Thickness(0,8,0,0); form.Children.Add(scoreboard);
            // The URL comes from LeaderboardRelay.Website(home) and opens through the shell; any
            // failure is shown in a message box instead of propagating.
            scoreboard.Click += (s,e) => { try { Process.Start(new ProcessStartInfo(LeaderboardRelay.Website(home).AbsoluteUri) { UseShellExecute = true }); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Classement"); } };
            var modsButton = Button("VÉRIFIER LES MODS / WORKSHOP   ↗", false); modsButton.Height = 28; modsButton.FontSize = 10; modsButton.Margin = new Thickness(0,4,0,0); form.Children.Add(modsButton);
            // The mods button is ignored while launching; after revalidating, it opens the dialog
            // only when at least one mod is still missing.
            modsButton.Click += (s,e) => { if (launching) return; ValidateInstall(); if (missingMods.Length > 0) ShowMissingMods(); };

            var bottom = new Grid { Background = B("#0c1617") };
            Grid.SetRow(bottom, 2); root.Children.Add(bottom);
            version = Text("", 11, "#82968c"); version.Margin = new Thickness(24,0,0,0); version.VerticalAlignment = VerticalAlignment.Center; bottom.Children.Add(version);
            var bottomRight = Text("THE ISLAND 2   /   SURVIVE TOGETHER", 10, "#61776e"); bottomRight.HorizontalAlignment = HorizontalAlignment.Right; bottomRight.VerticalAlignment = VerticalAlignment.Center; bottomRight.Margin = new Thickness(0,0,24,0);
            bottom.Children.Add(bottomRight);

            // ValidateInstall runs once the window has loaded. In preview mode a 1.3-second
            // one-shot timer lets the scene animate before Capture runs, and Close then ends
            // Application.Run in Main.
            Loaded += (s,e) => {
                ValidateInstall();
                if (preview) {
                    scene.Walking = true; status.Text = "●  Départ vers The Island 2"; detail.Text = "Knox est prêt. La survie commence ici.";
                    var capture = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.3) };
                    // Stopping the timer first makes the tick handler run only once.
                    capture.Tick += (ss,ee) => { capture.Stop(); Capture(); Close(); };
                    capture.Start();
                }
            };
            // While a launch is in progress, closing is cancelled and the window is minimized
            // instead, so it stays open while the game runs.
            Closing += (s,e) => { if (launching) { e.Cancel = true; WindowState = WindowState.Minimized; } };
            Closed += (s,e) => {
                // The log is disposed here only when no game was started or the game has already
                // exited; otherwise it stays open, and the Exited handler closes it.
                if (log != null && (game == null || game.HasExited)) lock (logLock) { log.Dispose(); log = null; }
            };
        }

        /// <summary>
        /// Returns the first problem found, as a user-facing message, or null when the folder is
        /// usable. The order is: blank or missing folder, then the two launcher files, then the
        /// bundled java.exe. For example, a folder with ProjectZomboid64.bat but no
        /// projectzomboid.jar returns the second message.
        /// </summary>
        private string GameError(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return "Choisissez le dossier d’installation de Project Zomboid.";
            if (!File.Exists(Path.Combine(path, "ProjectZomboid64.bat")) || !File.Exists(Path.Combine(path, "projectzomboid.jar")))
                return "Ce dossier ne contient pas Project Zomboid (ProjectZomboid64.bat et projectzomboid.jar requis).";
            if (!File.Exists(Path.Combine(path, "jre64", "bin", "java.exe")))
                return "Le Java fourni avec le jeu est absent. Vérifiez les fichiers du jeu dans Steam.";
            return null;
        }

        /// <summary>
        /// Resolves the folder in order of priority: the saved text file, then KNOX_GAME_DIR= in
        /// the batch, then the parent of JAVA_HOME= in the batch, and finally a guess next to
        /// steam.exe. A non-blank saved path returns immediately, even when it fails GameError.
        /// </summary>
        private void LoadGameFolder()
        {
            string saved = Path.Combine(home, "launcher-game-folder.txt");
            // Only IOException is swallowed here; gameDirectory then stays null and the batch file
            // is tried next.
            if (File.Exists(saved)) { try { gameDirectory = File.ReadAllText(saved).Trim(); } catch (IOException) { } }
            if (!string.IsNullOrWhiteSpace(gameDirectory)) return;
            string batch = Path.Combine(home,"Lancer-PZ-avec-Knox.bat");
            // Each capture runs up to a quote or line end. For example, set
            // "JAVA_HOME=C:\Games\PZ\jre64" yields the directory C:\Games\PZ, one level above the
            // JRE.
            if (File.Exists(batch)) { string text = File.ReadAllText(batch); var fixedDir = System.Text.RegularExpressions.Regex.Match(text,"KNOX_GAME_DIR=([^\"\r\n]+)"); if (fixedDir.Success) gameDirectory = fixedDir.Groups[1].Value; else { var java = System.Text.RegularExpressions.Regex.Match(text,"JAVA_HOME=([^\"\r\n]+)"); if (java.Success) gameDirectory = Path.GetDirectoryName(java.Groups[1].Value); } }
            // The Steam guess replaces the current value only when it passes GameError; otherwise
            // the invalid value is kept, and the error messages describe it.
            if (GameError(gameDirectory) != null)
            {
                string steam = LocateSteam();
                if (!string.IsNullOrEmpty(steam)) { string guess = Path.Combine(Path.GetDirectoryName(steam),"steamapps","common","ProjectZomboid"); if (GameError(guess) == null) gameDirectory = guess; }
            }
        }
        /// <summary>
        /// Ignored while launching. A chosen folder is validated before anything is saved, and the
        /// saved file is the first source LoadGameFolder reads on the next start.
        /// </summary>
        private void ChooseGameFolder()
        {
            if (launching) return;
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Sélectionnez le dossier ProjectZomboid contenant ProjectZomboid64.bat.", ShowNewFolderButton = false })
            {
                if (Directory.Exists(gameDirectory)) dialog.SelectedPath = gameDirectory;
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                string error = GameError(dialog.SelectedPath);
                if (error != null) { MessageBox.Show(this, error, "Dossier du jeu", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                // gameDirectory changes only after the write succeeds, so the in-memory value and
                // the saved file agree. ValidateInstall then refreshes the UI.
                try { File.WriteAllText(Path.Combine(home,"launcher-game-folder.txt"), dialog.SelectedPath); gameDirectory = dialog.SelectedPath; ValidateInstall(); }
                catch (Exception exception) { MessageBox.Show(this, "Impossible de mémoriser le dossier : " + exception.Message, "Knox Activ"); }
            }
        }

        /// <summary>
        /// Tries three registry keys, each with three value names, in that order. SteamExe names
        /// the executable directly, while InstallPath and SteamPath name a folder that gets
        /// steam.exe appended. The first existing file wins; after that only the Program Files
        /// (x86) path is tried, and null is returned when nothing exists.
        /// </summary>
        private static string LocateSteam()
        {
            string[] roots = { @"HKEY_CURRENT_USER\Software\Valve\Steam", @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam", @"HKEY_LOCAL_MACHINE\SOFTWARE\Valve\Steam" };
            foreach (var root in roots) foreach (var name in new[] { "SteamExe", "InstallPath", "SteamPath" })
            {
                string value = Registry.GetValue(root, name, null) as string;
                if (string.IsNullOrWhiteSpace(value)) continue;
                string exe = name == "SteamExe" ? value : Path.Combine(value, "steam.exe");
                if (File.Exists(exe)) return exe;
            }
            string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam", "steam.exe");
            return File.Exists(fallback) ? fallback : null;
        }

        /// <summary>
        /// Returns the first error, or null once GameError passes. The out parameter holds the jar
        /// name once the regex matches; it stays "" when the batch file is missing or has no match.
        /// </summary>
        private string Check(out string agent)
        {
            agent = "";
            string batch = Path.Combine(home, "Lancer-PZ-avec-Knox.bat");
            if (!File.Exists(batch)) return "Le lanceur Lancer-PZ-avec-Knox.bat est introuvable.";
            // The add-on jar name is taken from the batch file itself, so it always matches what
            // the batch launches, for example ixreto-knox-native-1.2.jar.
            var m = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(batch), "ixreto-knox-native-[\\d.]+\\.jar");
            if (!m.Success) return "Impossible d’identifier le complément Knox dans le lanceur.";
            agent = m.Value;
            if (!File.Exists(Path.Combine(home, agent))) return "Le complément " + agent + " est introuvable.";
            return GameError(gameDirectory);
        }

        /// <summary>
        /// missingMods is cleared before any checks, so an install error never shows a stale mod
        /// list. Mods are queried only when Check passes, and an exception from that query becomes
        /// the displayed error instead of propagating.
        /// </summary>
        private void ValidateInstall()
        {
            if (gameDirectory == null) LoadGameFolder();
            string agent;
            string error = Check(out agent);
            missingMods = new RequiredMod[0];
            if (error == null)
            {
                try { missingMods = ModRequirements.Missing(gameDirectory, locateSteam(), zomboidDirectory); }
                catch (Exception exception) { error = "Impossible de vérifier les mods : " + exception.Message; }
            }
            // For example, with two missing mods the detail reads "2 mod(s) requis absent(s) ou
            // incomplet(s)." followed by the hint to use the mods button.
            if (error == null && missingMods.Length > 0) error = missingMods.Length + " mod(s) requis absent(s) ou incomplet(s).\nCliquez sur « Vérifier les mods / Workshop ».";
            // For example, ixreto-knox-native-1.2.jar is shown as "Knox Native 1.2".
            version.Text = "KNOX ACTIV  1.4     ·     " + (agent == "" ? "Complément non détecté" : agent.Replace("ixreto-knox-native-","Knox Native ").Replace(".jar",""));
            // The play button is enabled only when every check above succeeded; it is dimmed to
            // 0.45 otherwise.
            play.IsEnabled = error == null;
            play.Opacity = error == null ? 1 : .45;
            status.Text = error == null ? "●  Prêt à rejoindre l’île" : "●  Installation à vérifier";
            detail.Text = error ?? "Mods requis détectés : ils seront activés avant le démarrage du jeu.";
            chooseFolder.ToolTip = gameDirectory ?? "Choisir le dossier ProjectZomboid";
        }

        /// <summary>
        /// Opens a modal dialog with one button per missing mod. Revalidate closes this dialog,
        /// reruns ValidateInstall and opens a fresh dialog if anything is still missing, so each
        /// dialog waits on its own ShowDialog call.
        /// </summary>
        private void ShowMissingMods()
        {
            var dialog = new Window { Owner = this, Title = "Mods requis — Knox Activ", Width = 580, Height = 520, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = B("#101b1b"), ResizeMode = ResizeMode.CanMinimize };
            var panel = new StackPanel { Margin = new Thickness(22) };
            dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            panel.Children.Add(Text("Abonnez-vous aux mods requis", 22, "#edf0e5"));
            var intro = Text("Ces mods sont absents, incomplets ou incompatibles avec Build 42.21. Abonnez-vous sur le Workshop, attendez la fin des téléchargements Steam, puis cliquez sur Revérifier. Le jeu ne sera pas lancé tant qu'ils manquent.", 13, "#b5c5bc");
            intro.Margin = new Thickness(0,12,0,16); panel.Children.Add(intro);
            foreach (var mod in missingMods)
            {
                var button = Button(mod.Name + "   ↗", false); button.Height = 42; button.Margin = new Thickness(0,0,0,7); panel.Children.Add(button);
                // Each handler captures its own loop variable, so every button opens the URL of
                // its own mod through the shell.
                button.Click += (s,e) => { try { Process.Start(new ProcessStartInfo(mod.Url) { UseShellExecute = true }); } catch (Exception exception) { MessageBox.Show(dialog, exception.Message, "Workshop"); } };
            }
            var refresh = Button("REVÉRIFIER LES TÉLÉCHARGEMENTS", true); refresh.Margin = new Thickness(0,12,0,0); panel.Children.Add(refresh);
            refresh.Click += (s,e) => { dialog.Close(); ValidateInstall(); if (missingMods.Length > 0) ShowMissingMods(); };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Called from the process's output and error events, which run off the UI thread. That is
        /// why the log access is locked and UI changes go through Dispatcher.BeginInvoke. The null
        /// Data that marks the end of a stream is dropped here.
        /// </summary>
        private void WriteLog(string line)
        {
            if (line == null) return;
            // The relay sees every line, including lines that arrive after the log has been
            // closed.
            if (leaderboard != null) leaderboard.Capture(line);
            lock (logLock) { if (log != null) { log.WriteLine(line); log.Flush(); } }
            // The status changes once, on the first line containing both the "[Knox Native]"
            // marker and "registered".
            if (!registered && line.Contains("[Knox Native]") && line.Contains("registered"))
            {
                registered = true;
                Dispatcher.BeginInvoke(new Action(() => { status.Text = "●  Knox est chargé"; detail.Text = "Project Zomboid est en cours d’exécution.\nVous pouvez réduire cette fenêtre."; }));
            }
        }

        /// <summary>
        /// async void because it runs from a click handler. The pre-checks before the try block
        /// report problems in message boxes and return without touching the launching state.
        /// </summary>
        private async void StartGame()
        {
            if (preview || launching) return;
            string agent; string error = Check(out agent);
            // ValidateInstall refreshes the status box so that it matches the error just shown.
            if (error != null) { MessageBox.Show(this, error, "Knox Activ", MessageBoxButton.OK, MessageBoxImage.Information); ValidateInstall(); return; }
            try { missingMods = ModRequirements.Missing(gameDirectory, locateSteam(), zomboidDirectory); }
            catch (Exception exception) { MessageBox.Show(this, "Impossible de vérifier les mods : " + exception.Message, "Knox Activ"); return; }
            // When mods are missing, the UI is refreshed and the mods dialog opens instead of
            // launching.
            if (missingMods.Length > 0) { ValidateInstall(); ShowMissingMods(); return; }
            // Any java.exe already running from the game's own jre64 means the game or its server
            // is up, so a second launch is refused. Each Process handle is disposed in finally,
            // whether or not it matches, and a match disposes the remaining ones before returning.
            var javas = Process.GetProcessesByName("java");
            foreach (var java in javas)
            {
                // MainModule throws Win32Exception when a process cannot be inspected and
                // InvalidOperationException when it has exited; such processes are skipped.
                try { if (string.Equals(java.MainModule.FileName, Path.Combine(gameDirectory,"jre64","bin","java.exe"), StringComparison.OrdinalIgnoreCase)) { foreach (var other in javas) other.Dispose(); MessageBox.Show(this, "Project Zomboid ou son serveur utilise déjà le Java du jeu. Fermez-le avant de relancer Knox.", "Knox Activ"); return; } }
                catch (System.ComponentModel.Win32Exception) { } catch (InvalidOperationException) { } finally { java.Dispose(); }
            }
            // Everything from the Steam wait to Start sits inside one try block, so any failure
            // goes through the single reset path in the catch block.
            try {
                // The flags are set before the await, so clicks during the Steam wait are ignored.
                launching = true; play.IsEnabled = false; chooseFolder.IsEnabled = false; scene.Walking = true;
                play.Content = "LANCEMENT EN COURS…"; status.Text = "●  Préparation de Steam"; detail.Text = "Ouverture de Steam si nécessaire…";
                // SteamGate starts Steam if needed and checks for it up to 45 times, a second
                // apart, before the mods are checked again.
                await SteamGate.EnsureAsync(steamRunning, locateSteam, path => Process.Start(new ProcessStartInfo(path, "-silent") { UseShellExecute = true }), () => System.Threading.Tasks.Task.Delay(1000), 45);
                // Mods are checked again once Steam is up, and a missing mod aborts through the
                // catch block with the thrown message.
                missingMods = ModRequirements.Missing(gameDirectory, locateSteam(), zomboidDirectory);
                if (missingMods.Length > 0) throw new InvalidOperationException("Un mod requis n'est plus disponible. Attendez les téléchargements Steam et utilisez « Vérifier les mods / Workshop ».");
                // Activate runs only after the missing list has come back empty.
                ModRequirements.Activate(zomboidDirectory);
                string folder = Path.Combine(home, "launcher-logs"); Directory.CreateDirectory(folder);
                // The yyyyMMdd-HHmmss stamp gives one file per second that sorts by start time.
                logPath = Path.Combine(folder, "knox-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                // UTF8Encoding(false) writes no byte-order mark. The header line records the
                // launcher version, the start time and the add-on jar name.
                log = new StreamWriter(logPath, false, new UTF8Encoding(false)); log.WriteLine("Knox Activ 1.4 | " + DateTime.Now.ToString("O") + " | " + agent);
                // A new relay is created for each launch and given WriteLog; WriteLog passes every
                // output line to its Capture.
                leaderboard = new LeaderboardRelay(home, WriteLog);
                if (replayReports) leaderboard.Retry();
                // Falls back to cmd.exe on the PATH when ComSpec is not set.
                string comspec = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe";
                var info = new ProcessStartInfo(comspec) {
                    Arguments = "/d /s /c \"\"" + Path.Combine(home,"Lancer-PZ-avec-Knox.bat") + "\" <nul\"", WorkingDirectory = home,
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                // The batch receives the chosen folder in KNOX_GAME_DIR, the same name
                // LoadGameFolder searches for in the batch text.
                info.EnvironmentVariables["KNOX_GAME_DIR"] = gameDirectory;
                // A previous run's Process handle is released before it is replaced.
                if (game != null) game.Dispose();
                // EnableRaisingEvents is required for Exited to fire.
                game = new Process { StartInfo = info, EnableRaisingEvents = true };
                game.OutputDataReceived += (s,e) => WriteLog(e.Data);
                game.ErrorDataReceived += (s,e) => WriteLog(e.Data);
                // Exited is raised off the UI thread, so the reset is marshalled back to the UI
                // thread. Exit code 0 shows the return message; any other code is shown in the
                // detail text and written to the log before the log is closed.
                game.Exited += (s,e) => Dispatcher.BeginInvoke(new Action(() => {
                    int code = game.ExitCode; launching = false; registered = false; scene.Walking = false; chooseFolder.IsEnabled = true;
                    play.IsEnabled = true; play.Opacity = 1; play.Content = "REJOUER AVEC KNOX     →";
                    status.Text = code == 0 ? "●  De retour au campement" : "●  Le jeu s’est arrêté";
                    detail.Text = code == 0 ? "Votre session est terminée. À bientôt sur l’île." : "Le lancement a renvoyé le code " + code + ". Consultez les journaux.";
                    lock (logLock) if (log != null) { log.WriteLine("Exit code: " + code); log.Dispose(); log = null; }
                }));
                // The launch state is set again just before Start, overriding the
                // Steam-preparation text with the departure text.
                launching = true; registered = false; play.IsEnabled = false; play.Opacity = .65; play.Content = "LANCEMENT EN COURS…";
                scene.Walking = true; status.Text = "●  Départ vers The Island 2";
                detail.Text = "Le jeu démarre avec le complément Knox.\nLe zombie ouvre la marche…";
                // The asynchronous reads may only begin after Start. If Start throws, the catch
                // block handles it before any output events are attached to a running process.
                game.Start(); game.BeginOutputReadLine(); game.BeginErrorReadLine();
            } catch (Exception exception) {
                // ValidateInstall runs before the status and detail are overwritten, because it
                // sets those same fields. It also re-enables play only if the checks pass.
                launching = false; scene.Walking = false; chooseFolder.IsEnabled = true;
                play.Content = "RÉESSAYER AVEC KNOX     →";
                lock (logLock) if (log != null) { log.Dispose(); log = null; }
                ValidateInstall(); status.Text = "●  Départ interrompu"; detail.Text = exception.Message;
            }
        }

        /// <summary>
        /// Opens the current session's log when a launch has created one, and the log folder
        /// otherwise, both through the shell.
        /// </summary>
        private void OpenLogs()
        {
            string folder = Path.Combine(home, "launcher-logs"); Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo(logPath ?? folder) { UseShellExecute = true });
        }

        /// <summary>
        /// UpdateLayout makes the actual sizes current before the window content is rendered at 96
        /// DPI into a PNG inside the launcher-src folder under home.
        /// </summary>
        private void Capture()
        {
            UpdateLayout();
            var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(Content as Visual);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(Path.Combine(home,"launcher-src","apercu-launcher.png"))) encoder.Save(stream);
        }

        /// <summary>
        /// STAThread is required for WPF. Any exception that escapes Run is written to
        /// launcher-error.log and returns 1; in preview mode the message box is suppressed.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            bool preview = Array.IndexOf(args, "--preview") >= 0;
            try { var app = new Application(); app.Run(new Launcher(preview)); return 0; }
            catch (Exception ex) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"launcher-error.log"), ex.ToString()); if (!preview) MessageBox.Show("Le launcher n’a pas pu démarrer. Consultez launcher-error.log.\n" + ex.Message, "Knox Activ"); return 1; }
        }
    }
}

/*
 * Runs a four-screen installer wizard: Welcome, Local, Install and Done. The constructor builds
 * the numbered step and phase marks, fills in the default path and detects an existing install
 * before showing screen 0. Go switches screens, and the shared flags _step, _error, _installedMode
 * and _pathBlocked decide in UpdateButtons what the two footer buttons say and do. StartInstall
 * downloads the setup into a unique temp folder while progress flows through SpeedMeter and Fmt.
 * It then runs the setup, checks that the launcher exists, adjusts shortcuts and moves to Done, or
 * turns failures into an error on the Install screen.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Forms = System.Windows.Forms;
using Lorvoro;

namespace LorbeMex
{
    public partial class MainWindow : Window
    {
        // Links do instalador.
        private const string RulesUrl = "https://rules-site.example/regras";
        private const string DiscordUrl = "https://discord.gg/exampleinvite";

        // Four steps: Welcome, Local, Install, Done; three install phases.
        private readonly Mark[] _steps = new Mark[4];
        private readonly Mark[] _phases = new Mark[3];
        /// <summary>
        /// One background per step, indexed by step number and shown by Fade.
        /// </summary>
        private readonly BitmapImage[] _art = new BitmapImage[4];

        private static readonly string[] StepNames = { "Boas-vindas", "Local", "Instalando", "Concluído" };
        private static readonly string[] PhaseNames = { "Baixar o launcher", "Instalar", "Criar atalhos" };
        /// <summary>
        /// Indexed by the phase number passed to SetPhase, in parallel with _phases.
        /// </summary>
        private static readonly string[] PhaseLabels = { "Baixando o launcher", "Instalando o launcher", "Criando atalhos" };
        private static readonly string[] PhaseSubs = { "Baixando os arquivos do launcher.", "Instalando. Leva alguns segundos.", "Quase lá, só os atalhos." };

        /// <summary>
        /// Stays -1 until the constructor calls Go(0). Accept_Changed checks it to skip button
        /// updates before that.
        /// </summary>
        private int _step = -1;
        /// <summary>
        /// Set by ShowError and cleared at the start of each install attempt. While it is false on
        /// the Install screen, the primary button is hidden and closing asks for confirmation.
        /// </summary>
        private bool _error;
        /// <summary>
        /// Set by CheckPath. It disables the Install button on the Local screen.
        /// </summary>
        private bool _pathBlocked;
        private bool _installedMode;
        /// <summary>
        /// Resolved from PathBox when installing. It feeds the Done summary and OpenNow.
        /// </summary>
        private string _target = "";
        /// <summary>
        /// A new source is created for each install attempt. CloseYes cancels the latest one.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Filled by the RunSetup callback while the setup runs, so CloseYes can kill it.
        /// </summary>
        private Process _setupProc;
        /// <summary>
        /// False until the first Fade, which sets the background without animating.
        /// </summary>
        private bool _shown;

        /// <summary>
        /// Not read anywhere.
        /// </summary>
        private const bool Preview = false;
        /// <summary>
        /// The existing install folder. It is launched by "Abrir launcher" and prefilled by
        /// Reinstall.
        /// </summary>
        private string _installedDir;

        public MainWindow()
        {
            // The marks must exist before Go(0), because Go calls SetMark on every entry of
            // _steps.
            InitializeComponent();
            for (int i = 0; i < 4; i++)
            {
                // Assets bg1 to bg4 map to steps 0 to 3.
                _art[i] = new BitmapImage(new Uri($"pack://application:,,,/Assets/bg{i + 1}.jpg"));
                _steps[i] = AddMark(StepList, 22, (i + 1).ToString(), StepNames[i], 14, 14);
            }

            for (int i = 0; i < 3; i++)
                _phases[i] = AddMark(PhaseList, 18, (i + 1).ToString(), PhaseNames[i], 14, 10);

            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            VersionText.Text = $"v{v.Major}.{v.Minor}.{v.Build} · Lorvoro RP";

            PathBox.Text = Setup.DefaultDir;
            string inst = Setup.InstalledDir();
            // This runs before Go(0) so the first screen already shows the installed variant.
            if (inst != null)
                ShowInstalledNote(inst);
            Go(0);
        }

        // Marks: ring with number or check, and label.

        sealed class Mark { public Border Ring; public TextBlock Num; public Path Tick; public TextBlock Label; }

        /// <summary>
        /// Builds one row: a round Border holding a Grid that stacks the number over a hidden
        /// check. The number font is half the ring size and the check is 55% of it, so size 22
        /// gives an 11-point number. The gap becomes the row's bottom margin.
        /// </summary>
        Mark AddMark(Panel host, int size, string num, string label, double fontSize, double gap)
        {
            Mark m = new Mark();
            m.Num = new TextBlock
            {
                Text = num, FontSize = size * 0.5, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            m.Tick = new Path
            {
                Data = (Geometry)FindResource("IconCheck"), Stretch = Stretch.Uniform,
                Width = size * 0.55, Height = size * 0.55,
                Fill = (Brush)FindResource("GoldInkBrush"), Visibility = Visibility.Collapsed
            };
            Grid ring = new Grid();
            ring.Children.Add(m.Num);
            ring.Children.Add(m.Tick);
            m.Ring = new Border
            {
                Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
                BorderThickness = new Thickness(1.5), Child = ring, VerticalAlignment = VerticalAlignment.Center
            };
            m.Label = new TextBlock
            {
                Text = label, FontSize = fontSize, Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, gap) };
            row.Children.Add(m.Ring);
            row.Children.Add(m.Label);
            host.Children.Add(row);
            return m;
        }

        // state: 0 pending, 1 current, 2 done; done shows the check.
        void SetMark(Mark m, int state)
        {
            // Pending uses a dim fill and border. Current has a transparent fill, gold border and
            // bold ivory text. Done has a gold fill, shows the check instead of the number, and
            // uses a gold label.
            Brush gold = (Brush)FindResource("GoldBrush");
            Brush ash = (Brush)FindResource("AshBrush");
            Brush ivory = (Brush)FindResource("ParchmentBrush");
            Brush dim = (Brush)FindResource("Night4Brush");
            m.Ring.Background = state == 2 ? gold : state == 0 ? dim : Brushes.Transparent;
            m.Ring.BorderBrush = state == 0 ? dim : gold;
            m.Num.Visibility = state == 2 ? Visibility.Collapsed : Visibility.Visible;
            m.Num.Foreground = state == 1 ? ivory : ash;
            m.Tick.Visibility = state == 2 ? Visibility.Visible : Visibility.Collapsed;
            m.Label.Foreground = state == 2 ? gold : state == 1 ? ivory : ash;
            m.Label.FontWeight = state == 1 ? FontWeights.Bold : FontWeights.Normal;
        }

        // Installed note and mode.
        void ShowInstalledNote(string dir)
        {
            _installedDir = dir;
            _installedMode = true;
            InstalledPath.Text = dir;
        }

        // Screen switch.
        void Go(int step)
        {
            _step = step;
            // Panels are indexed like steps. Marks before the current step show as done and later
            // ones as pending.
            UIElement[] panels = { P0, P1, P2, P3 };
            for (int i = 0; i < 4; i++)
            {
                panels[i].Visibility = (i == step) ? Visibility.Visible : Visibility.Collapsed;
                SetMark(_steps[i], i == step ? 1 : (i < step ? 2 : 0));
            }

            // Update only review and button, no checkbox.
            P0New.Visibility = _installedMode ? Visibility.Collapsed : Visibility.Visible;
            P0Old.Visibility = _installedMode ? Visibility.Visible : Visibility.Collapsed;
            AcceptRow.Visibility = _installedMode ? Visibility.Collapsed : Visibility.Visible;

            // The Done screen summarises the target folder and which shortcut options were left
            // checked.
            if (step == 3)
            {
                DoneLocal.Text = _target;
                DoneLocal.ToolTip = _target;
                DoneShortcuts.Text = OptDesktop.IsChecked == true && OptStart.IsChecked == true ? "Área de trabalho e menu Iniciar" :
                                     OptDesktop.IsChecked == true ? "Área de trabalho" :
                                     OptStart.IsChecked == true ? "Menu Iniciar" : "Nenhum";
            }

            // Any screen change hides a pending close confirmation.
            CloseConfirm.Visibility = Visibility.Collapsed;
            UpdateButtons();
            Fade(step);
            // Path checking happens only on the Local screen, here on entry and in PathBox_Changed
            // on edits.
            if (step == 1) CheckPath();
        }

        // Buttons by screen: Welcome reinstall and continue; Local back and install.
        // Install cancel and retry.
        void UpdateButtons()
        {
            // A null label hides the secondary button, which only happens on Welcome outside
            // installed mode.
            string sec = _step switch { 0 => _installedMode ? "Reinstalar" : null, 1 => "Voltar", 2 => "Cancelar", _ => "Fechar" };
            SecBtn.Visibility = sec == null ? Visibility.Collapsed : Visibility.Visible;
            SecBtn.Content = sec;
            // During an install the primary button stays hidden unless an error occurred, and then
            // it reads "Tentar de novo". The secondary button's right margin collapses when the
            // primary button is hidden.
            NextBtn.Visibility = _step == 2 && !_error ? Visibility.Collapsed : Visibility.Visible;
            SecBtn.Margin = new Thickness(0, 0, NextBtn.Visibility == Visibility.Visible ? 10 : 0, 0);

            NextBtn.Content = _step switch { 0 => _installedMode ? "Abrir launcher" : "Continuar", 1 => "Instalar", 2 => "Tentar de novo", _ => "Abrir launcher" };
            // Welcome needs the accept box unless already installed, and Local needs an unblocked
            // path.
            NextBtn.IsEnabled = _step switch { 0 => _installedMode || Accept.IsChecked == true, 1 => !_pathBlocked, _ => true };
        }

        // Background fade: first time without animation.
        void Fade(int step)
        {
            // Later calls fade the front image from 0 to 1 over 300 ms above the old back image.
            // On completion the back image takes the new picture, and the animation is removed so
            // the held opacity is released and resetting it to 0 takes effect for the next fade.
            if (!_shown)
            {
                _shown = true;
                ImgBack.Source = _art[step];
                return;
            }
            ImgFront.Source = _art[step];
            var a = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300));
            a.Completed += (_, _) =>
            {
                ImgBack.Source = _art[step];
                ImgFront.BeginAnimation(OpacityProperty, null);
                ImgFront.Opacity = 0;
            };
            ImgFront.BeginAnimation(OpacityProperty, a);
        }

        // Buttons: primary do the screen action, secondary back or cancel.
        void Next_Click(object s, RoutedEventArgs e)
        {
            // On step 2 the primary button only shows after an error, so it acts as a retry.
            if (_step == 0) { if (_installedMode) OpenInstalled_Click(s, e); else Go(1); }
            else if (_step == 1 || _step == 2) StartInstall();
            else OpenNow_Click(s, e);
        }

        void Sec_Click(object s, RoutedEventArgs e)
        {
            // Steps 2 and 3 both go to Close_Click, which asks for confirmation during an active
            // install.
            if (_step == 0) Reinstall_Click(s, e);
            else if (_step == 1) Go(0);
            else Close_Click(s, e);
        }

        void Accept_Changed(object s, RoutedEventArgs e)
        {
            // Skipped while the window is not loaded and _step is still -1.
            if (IsLoaded || _step >= 0) UpdateButtons();
        }

        void Rules_Click(object s, RoutedEventArgs e) => OpenUrl(RulesUrl);
        void Discord_Click(object s, RoutedEventArgs e) => OpenUrl(DiscordUrl);

        // Links open on the browser.

        static void OpenUrl(string url)
        {
            try
            {
                // Shell execute hands the URL to the default handler. Failures are only logged.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Setup.Log("abrir link: " + ex.Message);
            }
        }

        // Installed mode: open as it is.

        void OpenInstalled_Click(object s, RoutedEventArgs e)
        {
            // The window closes only if the launch did not throw.
            try { Setup.Launch(_installedDir); Close(); }
            catch (Exception ex) { Setup.Log("abrir instalado: " + ex); }
        }

        // Reinstall: back to Welcome, local ready to change.

        void Reinstall_Click(object s, RoutedEventArgs e)
        {
            // Prefills the old folder and leaves installed mode, so Welcome shows the accept row
            // and "Continuar" again.
            PathBox.Text = _installedDir;
            _installedMode = false;
            Go(0);
        }

        // Local screen, path check.

        private void PathBox_Changed(object s, TextChangedEventArgs e)
        {
            if (_step == 1) CheckPath();
        }

        void CheckPath()
        {
            // Free-space text turns gold on a warning and red only for a block whose message
            // starts with "Sem espaço". The message line is hidden when empty, and any block
            // disables Install.
            var (level, msg, free) = Setup.CheckDir(PathBox.Text);
            FreeText.Text = free;
            FreeText.Foreground = (Brush)FindResource(level == PathLevel.Warn ? "GoldBrush" :
                                  level == PathLevel.Block && msg.StartsWith("Sem espaço") ? "DangerBrush" : "AshBrush");
            PathMsg.Text = msg;
            PathMsg.Visibility = msg.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            PathMsg.Foreground = (Brush)FindResource(level == PathLevel.Block ? "DangerBrush" : "GoldBrush");
            _pathBlocked = level == PathLevel.Block;
            UpdateButtons();
        }

        void Browse_Click(object s, RoutedEventArgs e)
        {
            using var dlg = new Forms.FolderBrowserDialog
            {
                Description = "Escolha onde instalar o Lorvoro RP - Launcher",
                ShowNewFolderButton = true
            };
            // The box may hold environment variables, so they are expanded before the dialog is
            // preselected, and only when the folder exists.
            string cur = Environment.ExpandEnvironmentVariables(PathBox.Text);
            if (System.IO.Directory.Exists(cur))
                dlg.SelectedPath = cur;
            if (dlg.ShowDialog() == Forms.DialogResult.OK)
                PathBox.Text = dlg.SelectedPath;
        }

        // Install, progress bar real.

        void SetProgress(long done, long total, double speed)
        {
            // With a known total the bar shows the percentage, e.g. 30 of 120 gives 25 and "25%".
            // An unknown total leaves it at 0 with no percentage.
            Bar.Value = total > 0 ? done * 100.0 / total : 0;
            PctText.Text = total > 0 ? Math.Round(Bar.Value) + "%" : "";
            InstDetail.Text = Fmt.Transfer(done, total, speed);
        }

        void SetPhase(int p)
        {
            // Phases before p are done, p is current and later ones are pending. After the
            // download phase the bar is left full with no percentage.
            for (int i = 0; i < 3; i++)
                SetMark(_phases[i], i < p ? 2 : (i == p ? 1 : 0));
            PhaseLabel.Text = PhaseLabels[p];
            InstStatus.Text = PhaseSubs[p];
            if (p > 0) { Bar.Value = 100; PctText.Text = ""; }
        }

        void ShowError(string msg)
        {
            _error = true;
            InstError.Text = msg;
            ErrorBox.Visibility = Visibility.Visible;
            ProgressPanel.Visibility = Visibility.Collapsed;
            InstStatus.Text = "Algo deu errado.";
            UpdateButtons();
        }

        async void StartInstall()
        {
            // The UI is reset and phase 0 set before Go(2), so UpdateButtons sees _error false and
            // hides the primary button.
            _error = false;
            ErrorBox.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Visible;
            Bar.Value = 0; PctText.Text = "0%"; InstDetail.Text = "";
            SetPhase(0);
            Go(2);

            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // A GUID without dashes gives each attempt its own temp folder.
            string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Lorvoro-Install-" + Guid.NewGuid().ToString("N"));
            string file = System.IO.Path.Combine(tempDir, Setup.SetupFile);
            // Read before any await, so later checkbox changes do not affect this run.
            bool openAfter = OptOpen.IsChecked == true;
            try
            {
                // Resolved inside the try, so a bad path surfaces through ShowError.
                _target = Setup.TargetDir(PathBox.Text);
                System.IO.Directory.CreateDirectory(tempDir);
                Setup.Log($"inicio: destino {_target}, base {Setup.BaseUrl}");

                // Velocidade: média dos últimos 3s, pra não pular.
                var meter = new SpeedMeter();
                var sw = Stopwatch.StartNew();
                // Progress created on the UI thread posts reports back to it, so SetProgress and
                // the shared meter and stopwatch are used from that thread.
                IProgress<(long Done, long Total)> progress = new Progress<(long Done, long Total)>(p =>
                    SetProgress(p.Done, p.Total, meter.Add(sw.Elapsed.TotalSeconds, p.Done)));

                var release = await Setup.DownloadSignedSetup(Setup.BaseUrl, file, (d, t) => progress.Report((d, t)), token);
                SetPhase(1);
                InstDetail.Text = "Isso leva alguns segundos.";

                // The callback exposes the running process to CloseYes. The field is cleared once
                // the setup exits.
                int code = await Setup.RunSetup(file, _target, release, p => _setupProc = p);
                _setupProc = null;
                Setup.Log($"setup saiu com {code}");
                // A cancelled run returns without an error message, and the finally block still
                // removes the temp files.
                if (token.IsCancellationRequested) return;
                // A non-zero exit code or a missing launcher becomes an exception whose message
                // the catch shows with "Tente de novo".
                if (code != 0)
                    throw new InvalidOperationException($"O instalador terminou com o código {code}.");
                if (!System.IO.File.Exists(Setup.ExePath(_target)))
                    throw new System.IO.FileNotFoundException("O launcher não foi encontrado depois da instalação.", Setup.ExePath(_target));

                SetPhase(2);
                InstDetail.Text = "";
                // Each argument is true when its shortcut option is unchecked.
                Setup.RemoveShortcuts(OptDesktop.IsChecked != true, OptStart.IsChecked != true);

                // Com "Abrir depois" desmarcado, fecha o launcher que o setup abrir ao terminar.
                for (int i = 0; i < 12 && Setup.RunningLauncher(_target).Length == 0; i++)
                    await System.Threading.Tasks.Task.Delay(250);
                // The loop above polls up to 12 times at 250 ms, about 3 s, for the launcher to
                // appear. Without "open after", every matching process is killed and disposed, and
                // kill failures are only logged.
                if (!openAfter)
                    foreach (var p in Setup.RunningLauncher(_target))
                        using (p)
                            try { p.Kill(); }
                            catch (Exception ex) { Setup.Log("fechar launcher: " + ex.Message); }

                try { System.IO.File.Delete(file); } catch { }
                // All phase marks turn done before the Done screen appears.
                foreach (var m in _phases) SetMark(m, 2);
                Go(3);

                if (openAfter)
                {
                    // The Done screen stays up for 900 ms, then the launcher starts and the whole
                    // application shuts down.
                    await System.Threading.Tasks.Task.Delay(900);
                    Setup.Launch(_target);
                    Application.Current.Shutdown();
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Setup.Log("erro: " + ex);
                // HTTP errors and IO errors whose message starts with "Download" get the network
                // message. Exit-code and missing-file errors show their own text, and anything
                // else is prefixed. Cancellation is caught above without a message.
                ShowError(ex is System.Net.Http.HttpRequestException
                          || (ex is System.IO.IOException && ex.Message.StartsWith("Download"))
                    ? "Não foi possível baixar o instalador. Verifique sua internet e tente de novo."
                    : ex is InvalidOperationException || ex is System.IO.FileNotFoundException
                    ? ex.Message + " Tente de novo."
                    : "Não foi possível instalar: " + ex.Message);
            }
            finally
            {
                // Directory.Delete without recursion only removes an empty folder, and any failure
                // here is ignored.
                try
                {
                    System.IO.File.Delete(file);
                    System.IO.Directory.Delete(tempDir);
                }
                catch { }
            }
        }

        // Window: minimize and close with double confirm.

        void Min_Click(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        void Close_Click(object s, RoutedEventArgs e)
        {
            // During an active install, closing shows the confirmation panel instead.
            if (_step == 2 && !_error) { CloseConfirm.Visibility = Visibility.Visible; return; }
            Close();
        }

        void CloseNo_Click(object s, RoutedEventArgs e) => CloseConfirm.Visibility = Visibility.Collapsed;

        void CloseYes_Click(object s, RoutedEventArgs e)
        {
            // Cancels the install, kills a running setup and ends the application without waiting
            // for StartInstall.
            _cts?.Cancel();
            try { _setupProc?.Kill(); } catch { }
            Application.Current.Shutdown();
        }

        void OpenNow_Click(object s, RoutedEventArgs e)
        {
            // Uses the folder from the finished install. The window stays open if launching
            // throws.
            try { Setup.Launch(_target); Close(); }
            catch (Exception ex) { Setup.Log("abrir: " + ex); }
        }
    }
}

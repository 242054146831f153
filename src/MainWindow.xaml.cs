/*
 * Runs the launcher window. The constructor wires the update manager's status and progress events
 * to labels, builds a banner slideshow, starts a once-per-second count of game processes and asks
 * the manager to clean up old files. When the window loads, it starts the update check, and the
 * play button stays disabled until ProcessUpdatesAsync returns. The slideshow stacks two Image
 * controls and cross-fades between them; the timer and the dot clicks share _currentSlideIndex and
 * _showingImage1. Launching goes through GameLauncher, which checks the same instance cap as the
 * monitor here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AlnoRo.Models;

namespace AlnoRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created in the constructor. Its events feed the status and progress labels, and its
        /// IsClientReady and IsUpdateRunning flags decide what the play button does.
        /// </summary>
        private SmartUpdateManager _updateManager;
        /// <summary>
        /// Created only when there are two or more banners, so it stays null for a single image;
        /// every use checks for null first.
        /// </summary>
        private DispatcherTimer _slideshowTimer;
        /// <summary>
        /// Holds banner file paths, or one pack URI as a fallback, so index 0 always exists after
        /// InitializeSlideshow.
        /// </summary>
        private List<string> _slideshowImages;
        /// <summary>
        /// Index of the slide on screen. It also indexes the matching dot, because the dots are
        /// created in the same order as the images.
        /// </summary>
        private int _currentSlideIndex = 0;
        /// <summary>
        /// True while SlideImage1 is the visible frame. FadeToNextImage loads into the other frame
        /// and then flips this flag.
        /// </summary>
        private bool _showingImage1 = true;
        
        /// <summary>
        /// Re-counts game processes every second and hides or shows the window to match.
        /// </summary>
        private DispatcherTimer _instanceCheckTimer;
        
        public MainWindow()
        {
            // Must run first, because the slideshow and instance monitor below touch PnlDots,
            // SlideImage1 and LblInstanceCount.
            InitializeComponent();
            
            // Init updater
            _updateManager = new SmartUpdateManager();
            // The URL is set here, before any update can run, since updates start only from
            // Loaded.
            _updateManager.ServerBaseUrl = Config.UpdateServerUrl;
            _updateManager.OnStatusChanged += UpdateManager_OnStatusChanged;
            _updateManager.OnFileProgressChanged += UpdateManager_OnFileProgressChanged;
            _updateManager.OnTotalProgressChanged += UpdateManager_OnTotalProgressChanged;
            
            // The update check starts on Loaded rather than in the constructor, so it begins once
            // the window's controls are part of a loaded tree.
            this.Loaded += MainWindow_Loaded;
            
            // Init Slideshow
            InitializeSlideshow();
            
            // Instance Monitor
            InitializeInstanceMonitor();
            
            // Runs synchronously in the constructor, after the event handlers are attached.
            _updateManager.CleanUpOldFiles();
        }

        private void InitializeInstanceMonitor()
        {
            _instanceCheckTimer = new DispatcherTimer();
            _instanceCheckTimer.Interval = TimeSpan.FromSeconds(1.0);
            _instanceCheckTimer.Tick += InstanceCheckTimer_Tick;
            _instanceCheckTimer.Start();
            // Called once immediately, so the count label and visibility are correct before the
            // first tick, one second later.
            UpdateInstanceStatus();
        }
        
        private void InstanceCheckTimer_Tick(object sender, EventArgs e)
        {
            UpdateInstanceStatus();
        }
        
        private void UpdateInstanceStatus()
        {
            try
            {
                // Matches by process name without the extension. The Process objects are disposed
                // right away because only the array length is used.
                Process[] gameProcesses = Process.GetProcessesByName(Config.GameProcessName);
                foreach (Process gameProcess in gameProcesses) gameProcess.Dispose();
                int count = gameProcesses.Length;
                LblInstanceCount.Text = $"Máx {count}/{Config.MaxInstances}";
                
                // Example with MaxInstances 3: three running games hide the window. When one
                // exits, the count becomes 2 and the next tick shows, restores and activates it
                // again.
                if (count >= Config.MaxInstances)
                {
                    if (this.IsVisible) this.Hide();
                }
                else
                {
                    if (!this.IsVisible) 
                    {
                        this.Show();
                        // Restores the normal state in case the window was minimized before it was
                        // hidden.
                        this.WindowState = System.Windows.WindowState.Normal;
                        this.Activate();
                        this.Focus();
                    }
                }
            }
            catch (Exception) {}
        }

        private void InitializeSlideshow()
        {
            _slideshowImages = new List<string>();
            // Banners are read from Data/AlnoRo/Assets/Banners under the application's base
            // directory.
            string bannersFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "AlnoRo", "Assets", "Banners");
            
            if (Directory.Exists(bannersFolder))
            {
                string[] jpgs = Directory.GetFiles(bannersFolder, "*.jpg");
                string[] pngs = Directory.GetFiles(bannersFolder, "*.png");
                
                _slideshowImages.AddRange(jpgs);
                _slideshowImages.AddRange(pngs);
                // Sorting merges the jpg and png lists into one name order instead of leaving them
                // grouped by extension.
                _slideshowImages.Sort();
            }
            
            // If no banners are found, a packaged background image is used, so the slideshow never
            // works on an empty list.
            if (_slideshowImages.Count == 0)
            {
                _slideshowImages.Add("pack://application:,,,/Assets/bg.jpg");
            }

            PnlDots.Children.Clear();
            // Dots and the timer exist only for two or more images; a single image is shown
            // without rotation.
            if (_slideshowImages.Count > 1)
            {
                for (int i = 0; i < _slideshowImages.Count; i++)
                {
                    // Tag stores the slide index that Dot_Click reads back. The shared GroupName
                    // makes checking one dot uncheck the others.
                    var rb = new System.Windows.Controls.RadioButton
                    {
                        GroupName = "BannerDots",
                        Width = 10,
                        Height = 10,
                        Margin = new Thickness(5, 0, 5, 0),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Tag = i,
                        IsChecked = (i == 0),
                        Style = CreateDotStyle()
                    };
                    rb.Click += Dot_Click;
                    PnlDots.Children.Add(rb);
                }

                _slideshowTimer = new DispatcherTimer();
                _slideshowTimer.Interval = TimeSpan.FromSeconds(5);
                _slideshowTimer.Tick += SlideshowTimer_Tick;
                _slideshowTimer.Start();
            }
            
            // The first image goes straight into SlideImage1 with no fade, which matches the
            // initial value of _showingImage1.
            LoadImageIntoFrame(_slideshowImages[0], SlideImage1);
        }

        /// <summary>
        /// Builds a template in code that reduces each radio button to a rounded Border. A 10x10
        /// dot with corner radius 5 draws as a circle, semi-transparent white (alpha 100 of 255)
        /// until it is checked.
        /// </summary>
        private Style CreateDotStyle()
        {
            Style style = new Style(typeof(System.Windows.Controls.RadioButton));
            ControlTemplate template = new ControlTemplate(typeof(System.Windows.Controls.RadioButton));
            
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.Name = "DotBorder";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
            border.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(100, 255, 255, 255)));
            
            template.VisualTree = border;
            
            Trigger trigger = new Trigger { Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, Value = true };
            // The setter targets the border by name, which is why border.Name is assigned above.
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, System.Windows.Media.Brushes.White, border.Name));
            template.Triggers.Add(trigger);
            
            style.Setters.Add(new Setter(System.Windows.Controls.Control.TemplateProperty, template));
            return style;
        }
        
        /// <summary>
        /// Jumps to the clicked slide. The radio group has already checked the clicked dot, so only
        /// the image and timer need updating.
        /// </summary>
        private void Dot_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.RadioButton rb && rb.Tag is int idx)
            {
                // Clicking the current slide's dot does nothing; otherwise the same image would
                // fade onto the other frame.
                if (_currentSlideIndex == idx) return;
                
                _currentSlideIndex = idx;
                FadeToNextImage(_slideshowImages[_currentSlideIndex]);
                
                // Restarting the timer gives the chosen slide a full 5 seconds. If the timer is
                // stopped because the mouse is over the banner, it stays stopped until MouseLeave.
                if (_slideshowTimer != null && _slideshowTimer.IsEnabled)
                {
                    _slideshowTimer.Stop();
                    _slideshowTimer.Start();
                }
            }
        }

        /// <summary>
        /// Advances and wraps around: with 3 images, index 2 becomes 3 and then resets to 0.
        /// </summary>
        private void SlideshowTimer_Tick(object sender, EventArgs e)
        {
            if (_slideshowImages.Count <= 1) return;

            _currentSlideIndex++;
            if (_currentSlideIndex >= _slideshowImages.Count)
            {
                _currentSlideIndex = 0; 
            }

            // Checks the dot before indexing, in case there are fewer dots than images.
            if (PnlDots.Children.Count > _currentSlideIndex)
            {
                if (PnlDots.Children[_currentSlideIndex] is System.Windows.Controls.RadioButton rb)
                {
                    rb.IsChecked = true;
                }
            }

            FadeToNextImage(_slideshowImages[_currentSlideIndex]);
        }

        /// <summary>
        /// Decodes the next image, puts it into the hidden frame and cross-fades the two frames
        /// over 0.8 s. If decoding throws, it returns before touching either frame or the flag.
        /// </summary>
        private void FadeToNextImage(string nextImageUri)
        {
            BitmapImage bitmapImage = new BitmapImage();
            try
            {
                bitmapImage.BeginInit();
                // Pack URIs are parsed as absolute; file paths go through RelativeOrAbsolute.
                if (nextImageUri.StartsWith("pack://"))
                    bitmapImage.UriSource = new Uri(nextImageUri, UriKind.Absolute);
                else
                    bitmapImage.UriSource = new Uri(nextImageUri, UriKind.RelativeOrAbsolute);
                    
                // OnLoad reads the whole image during EndInit, so the bitmap keeps no hold on the
                // file afterwards.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
            }
            catch { return; }

            // Fade Animation
            System.Windows.Media.Animation.DoubleAnimation fadeOut = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.8));
            System.Windows.Media.Animation.DoubleAnimation fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.8));

            // Trace: with the flag true, the image goes into SlideImage2, which fades in while
            // SlideImage1 fades out. The flag then becomes false, so the next call loads into
            // SlideImage1.
            if (_showingImage1)
            {
                SlideImage2.Source = bitmapImage;
                SlideImage2.BeginAnimation(Image.OpacityProperty, fadeIn);
                SlideImage1.BeginAnimation(Image.OpacityProperty, fadeOut);
            }
            else
            {
                SlideImage1.Source = bitmapImage;
                SlideImage1.BeginAnimation(Image.OpacityProperty, fadeIn);
                SlideImage2.BeginAnimation(Image.OpacityProperty, fadeOut);
            }

            _showingImage1 = !_showingImage1;
        }

        /// <summary>
        /// Decodes the image the same way as FadeToNextImage but assigns it directly, with no
        /// animation. On failure, the frame keeps its current source.
        /// </summary>
        private void LoadImageIntoFrame(string uri, Image targetImage)
        {
            BitmapImage bitmapImage = new BitmapImage();
            try
            {
                bitmapImage.BeginInit();
                if (uri.StartsWith("pack://"))
                    bitmapImage.UriSource = new Uri(uri, UriKind.Absolute);
                else
                    bitmapImage.UriSource = new Uri(uri, UriKind.RelativeOrAbsolute);
                    
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                targetImage.Source = bitmapImage;
            }
            catch { }
        }
        
        /// <summary>
        /// Hovering pauses the rotation, and leaving restarts a full interval. Both handlers check
        /// for null because the timer exists only with several banners.
        /// </summary>
        private void Banner_MouseEnter(object sender, MouseEventArgs e)
        {
            if (_slideshowTimer != null) _slideshowTimer.Stop();
        }
        
        private void Banner_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_slideshowTimer != null) _slideshowTimer.Start();
        }

        /// <summary>
        /// Handlers go through Dispatcher.BeginInvoke so the update manager can raise them from any
        /// thread. A status containing "Atualizando" switches the button caption, and
        /// StartBackgroundUpdate resets it when the update ends.
        /// </summary>
        private void UpdateManager_OnStatusChanged(string status)
        {
            this.Dispatcher.BeginInvoke(new Action(() => 
            {
                LblStatus.Text = status;
                if (status != null && status.Contains("Atualizando"))
                {
                    BtnPlay.Content = "BAIXANDO...";
                }
            }));
        }

        /// <summary>
        /// Only the text part of per-file progress is shown.
        /// </summary>
        private void UpdateManager_OnFileProgressChanged(double percentage, string mbInfo)
        {
            this.Dispatcher.BeginInvoke(new Action(() => 
            {
                LblDownloadInfo.Text = mbInfo;
            }));
        }

        /// <summary>
        /// The percentage is truncated by the int cast, so 57.9 shows as "57%". The info label
        /// keeps the text before the first '/'; for example "12 MB / 40 MB" gives "12 MB".
        /// </summary>
        private void UpdateManager_OnTotalProgressChanged(double percentage, string mbInfo)
        {
            this.Dispatcher.BeginInvoke(new Action(() => 
            {
                PbUpdate.Value = percentage;
                LblPercentage.Text = $"{(int)percentage}% ({mbInfo})";
                LblDownloadInfo.Text = mbInfo.Split('/')[0].Trim();
            }));
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            StartBackgroundUpdate();
        }

        /// <summary>
        /// async void lets both Loaded and the play button start it without awaiting. The code
        /// after await resumes on the UI context, so it sets controls directly without the
        /// Dispatcher.
        /// </summary>
        private async void StartBackgroundUpdate()
        {
            BtnPlay.IsEnabled = false;
            BtnPlay.Content = "VERIFICANDO...";
            BtnPlay.FontSize = 15;
            
            bool success = await _updateManager.ProcessUpdatesAsync();
            
            BtnPlay.FontSize = 20; // restore
            
            if (success)
            {
                // After a launcher self-update, it starts a new copy of the current executable and
                // shuts this one down. If starting the copy throws, it still shuts down. The
                // message box blocks until the user confirms.
                if (_updateManager.WasLauncherUpdated)
                {
                    System.Windows.MessageBox.Show("O Launcher foi atualizado com sucesso!\n\nEle será reiniciado automaticamente para aplicar as mudanças.", "Atualização Concluída", MessageBoxButton.OK, MessageBoxImage.Information);
                    try
                    {
                        System.Diagnostics.Process.Start(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                        System.Windows.Application.Current.Shutdown();
                    }
                    catch
                    {
                        System.Windows.Application.Current.Shutdown();
                    }
                    return;
                }
                
                LblStatus.Text = "Pronto para o Jogo!";
                BtnPlay.Content = "JOGAR";
                BtnPlay.IsEnabled = true;
                PbUpdate.Value = 100;
            }
            else
            {
                // On failure the button is re-enabled with a retry caption. Because IsClientReady
                // is then false, clicking it starts the update again.
                LblStatus.Text = "Erro na Verificação";
                BtnPlay.Content = "RETEUTAR";
                BtnPlay.IsEnabled = true;
            }
        }

        /// <summary>
        /// Lets the user drag the window by pressing the left button anywhere it receives
        /// MouseDown.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        /// <summary>
        /// Shows settings as a modal dialog owned by this window, so it stays above it while open.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            SettingsWindow settingsWindow = new SettingsWindow();
            settingsWindow.Owner = this;
            settingsWindow.ShowDialog();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Shuts down the whole application, not just this window.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// While the client is not ready, a click restarts the update unless one is already
        /// running. Otherwise it launches the game, and the immediate UpdateInstanceStatus call
        /// refreshes the count and may hide the window at the cap.
        /// </summary>
        private async void BtnPlay_Click(object sender, RoutedEventArgs e)
        {
            if (!_updateManager.IsClientReady)
            {
                if (!_updateManager.IsUpdateRunning)
                {
                    StartBackgroundUpdate();
                }
                return;
            }

            BtnPlay.IsEnabled = false;
            LblStatus.Text = "Iniciando Jogo...";
            
            GameLauncher launcher = new GameLauncher();
            var gameProcess = launcher.StartGame();
            
            if (gameProcess != null)
            {
                BtnPlay.IsEnabled = true;
                LblStatus.Text = "Jogo Iniciado!";
                UpdateInstanceStatus();
            }
            else
            {
                // A null result covers both a reached cap, for which GameLauncher has already
                // shown its own warning, and a missing executable or failed start.
                System.Windows.MessageBox.Show("Falha ao abrir o main.exe ou limite de instâncias atingido.", "Erro ValleVia", MessageBoxButton.OK, MessageBoxImage.Error);
                BtnPlay.IsEnabled = true;
                LblStatus.Text = "Erro ao Iniciar";
            }
        }

        /// <summary>
        /// UseShellExecute opens the address with the system's default handler rather than treating
        /// it as an executable.
        /// </summary>
        private void BtnSite_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new ProcessStartInfo(Config.SiteUrl) { UseShellExecute = true });
        }

        private void BtnGuia_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new ProcessStartInfo(Config.GuiasUrl) { UseShellExecute = true });
        }

        private void BtnDoacao_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new ProcessStartInfo(Config.DoacaoUrl) { UseShellExecute = true });
        }

        private void BtnDiscord_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new ProcessStartInfo(Config.DiscordUrl) { UseShellExecute = true });
        }
    }
}

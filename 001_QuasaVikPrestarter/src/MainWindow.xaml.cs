/*
 * Runs the launcher window. On start it reads the saved region from prestarter_region.txt in
 * App.BasePath. With no region it shows the selection panel, whose buttons save the choice and
 * continue. With a region it shows the progress panel and runs PrestarterLogic, whose events are
 * marshalled onto the UI thread to drive the status text, the progress bar mode and the
 * confirmation dialogs. A normal finish shuts the application down, and a failure keeps the window
 * open with the error text. The in-window modal is one reused overlay whose pending answer lives
 * in modalTaskSource.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace QuasaVik.Prestarter
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Полная ширина полосы прогресса. Заливка растёт к ней, блик едет по ней.
        /// </summary>
        private const double ContentWidth = 820;

        private string basePath;
        private string currentRegion;
        private PrestarterLogic logic;
        /// <summary>
        /// Remembers the current bar mode so SetIndeterminate can skip repeated calls. It starts
        /// false.
        /// </summary>
        private bool indeterminate;

        /// <summary>
        /// Only one dialog is tracked at a time, and each ShowModalDialog call replaces it.
        /// </summary>
        private TaskCompletionSource<bool> modalTaskSource;

        public MainWindow()
        {
            // Initialize is async void and runs synchronously up to its first await, so the region
            // file is read and a panel is chosen before the constructor returns.
            InitializeComponent();
            LoadLogo();

            Loaded += MainWindow_Loaded;
            Initialize();
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The fade-in and the endless shimmer start only once the window is loaded.
            RootShell.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.30)));
            StartShimmer();
        }

        // ------------------------------------------------------------------
        // Логотип
        // ------------------------------------------------------------------

        private void LoadLogo()
        {
            try
            {
                string file = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.png");
                // A missing logo is skipped without a log entry. Only load errors are written.
                if (!File.Exists(file))
                    return;

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(file, UriKind.Absolute);
                // OnLoad reads the whole image during EndInit, so the file is not kept open
                // afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread.
                bitmap.Freeze();
                HeaderLogo.Source = bitmap;
            }
            catch (Exception ex)
            {
                // Без логотипа окно всё равно рабочее — просто логируем и идём дальше.
                Logger.Write("Не удалось загрузить logo.png рядом с exe: " + Logger.Describe(ex));
            }
        }

        // ------------------------------------------------------------------
        // Запуск
        // ------------------------------------------------------------------

        private async void Initialize()
        {
            basePath = App.BasePath;
            Directory.CreateDirectory(basePath);

            // An empty or whitespace-only file trims to an empty string and is treated like a
            // missing or unreadable one, so the selection panel is shown.
            currentRegion = LoadRegion();

            if (string.IsNullOrEmpty(currentRegion))
            {
                ShowRegionSelection();
            }
            else
            {
                ShowProgress();
                await RunPrestarter();
            }
        }

        /// <summary>
        /// Returns the trimmed file content, or null when the file is absent or reading throws.
        /// </summary>
        private string LoadRegion()
        {
            string regionPath = System.IO.Path.Combine(basePath, "prestarter_region.txt");
            if (File.Exists(regionPath))
            {
                try
                {
                    return File.ReadAllText(regionPath).Trim();
                }
                catch
                {
                }
            }
            return null;
        }

        private void SaveRegion(string region)
        {
            // Written untrimmed because LoadRegion trims on read. Exceptions are not caught here
            // and pass to the calling click handler.
            File.WriteAllText(System.IO.Path.Combine(basePath, "prestarter_region.txt"), region);
        }

        private void ShowRegionSelection()
        {
            ProgressPanel.Visibility = Visibility.Collapsed;
            StatsPanel.Visibility = Visibility.Collapsed;
            FadeIn(RegionSelectionPanel, RegionPanelSlide);
        }

        private void ShowProgress()
        {
            RegionSelectionPanel.Visibility = Visibility.Collapsed;
            StatsPanel.Visibility = Visibility.Visible;
            ChangeRegionButton.Visibility = Visibility.Visible;

            // Any value other than "ru", including text edited by hand into the file, is shown as
            // the international region.
            RegionText.Text = currentRegion == "ru" ? "Россия (.ru)" : "Международный (.com)";
            // force restarts the rolling segment and hides the metrics even when the field already
            // says indeterminate.
            SetIndeterminate(on: true, force: true);

            FadeIn(ProgressPanel, ProgressPanelSlide);
        }

        // ------------------------------------------------------------------
        // Окно: перетаскивание за шапку и кнопки управления
        // ------------------------------------------------------------------

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down and throws otherwise.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Shuts down the whole application, not just the window, so a running RunPrestarter
            // ends with it.
            Application.Current.Shutdown();
        }

        // ------------------------------------------------------------------
        // Анимации
        // ------------------------------------------------------------------

        private void FadeIn(UIElement panel, TranslateTransform slide)
        {
            // The panel is made visible first, then fades from 0 to 1 while sliding up from 14 px.
            // Both animations take 0.28 s.
            panel.Visibility = Visibility.Visible;
            panel.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.28)));
            slide.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(14, 0, TimeSpan.FromSeconds(0.28))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                });
        }

        private void StartShimmer()
        {
            // Starts one full shimmer width left of the bar and ends at its right edge, so the
            // highlight enters and leaves out of view.
            ShimmerTransform.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-Shimmer.Width, ContentWidth, TimeSpan.FromSeconds(1.8))
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                });
        }

        /// <summary>
        /// Переключает полосу между двумя режимами и одновременно
        /// скрывает-показывает строки с процентами и скоростью.
        /// </summary>
        private void SetIndeterminate(bool on, bool force = false)
        {
            if (indeterminate == on && !force)
                return;
            indeterminate = on;

            // Percent, speed and their separator are meaningless without a known total, so they
            // are hidden in indeterminate mode.
            var metricsVisibility = on ? Visibility.Collapsed : Visibility.Visible;
            PercentText.Visibility = metricsVisibility;
            PercentSign.Visibility = metricsVisibility;
            SpeedText.Visibility = metricsVisibility;
            StatsSeparator.Visibility = metricsVisibility;

            if (on)
            {
                // Отрезок постоянной ширины катится по полосе слева направо.
                double segmentWidth = 246;
                // A zero-duration animation pins the fill at 246 px. Because an active animation
                // overrides a local value, later progress animations must replace it rather than
                // set Width.
                ProgressFill.BeginAnimation(FrameworkElement.WidthProperty,
                    new DoubleAnimation(segmentWidth, TimeSpan.Zero));
                // X runs from -246 (segment just left of the bar) to 820 (just past the right
                // edge) every 1.5 s, easing at both ends.
                FillTransform.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(-segmentWidth, ContentWidth, TimeSpan.FromSeconds(1.5))
                    {
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                    });
            }
            else
            {
                // Removing the animation with null lets the local X of 0 apply. Width is not
                // reset, so the fill stays 246 px wide at the left until a progress update
                // animates it.
                FillTransform.BeginAnimation(TranslateTransform.XProperty, null);
                FillTransform.X = 0;
            }
        }

        // ------------------------------------------------------------------
        // Модальное окно подтверждения (вместо MessageBox)
        // ------------------------------------------------------------------

        private Task<bool> ShowModalDialog(string title, string message)
        {
            // The two-button form, where Yes gives true and No gives false.
            return ShowModalDialog(title, message, "Да", "Нет");
        }

        private Task<bool> ShowMessageDialog(string title, string message)
        {
            // Одна кнопка и «Понятно»: это извещение, а не вопрос — жать «Да/Нет» здесь нечего.
            return ShowModalDialog(title, message, "Понятно", cancelText: null);
        }

        private Task<bool> ShowModalDialog(string title, string message, string confirmText, string cancelText)
        {
            modalTaskSource = new TaskCompletionSource<bool>();
            ModalTitle.Text = title;
            ModalMessage.Text = message;
            ModalYesButton.Content = confirmText;
            // A null or empty cancel label hides the No button, so the returned task can only
            // complete with true.
            if (string.IsNullOrEmpty(cancelText))
            {
                ModalNoButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                ModalNoButton.Content = cancelText;
                ModalNoButton.Visibility = Visibility.Visible;
            }
            ModalOverlay.Visibility = Visibility.Visible;

            // The overlay fades in over 0.18 s while the card scales from 94% to 100% over 0.22 s.
            ModalOverlay.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.18)));
            var scaleIn = new DoubleAnimation(0.94, 1, TimeSpan.FromSeconds(0.22))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            // One animation object drives both axes so the card grows uniformly.
            ModalScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleIn);
            ModalScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleIn);

            // Completes only when a button handler sets the result. Callers awaiting it wait for
            // the user indefinitely.
            return modalTaskSource.Task;
        }

        private void HideModal()
        {
            var anim = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.15));
            // The overlay stays visible at falling opacity for 0.15 s and collapses only when the
            // fade ends.
            anim.Completed += (s, e) => ModalOverlay.Visibility = Visibility.Collapsed;
            ModalOverlay.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        private void ModalYesButton_Click(object sender, RoutedEventArgs e)
        {
            HideModal();
            // TrySetResult does nothing if the task is already completed, so a second click during
            // the fade-out neither throws nor changes the answer.
            modalTaskSource?.TrySetResult(true);
        }

        private void ModalNoButton_Click(object sender, RoutedEventArgs e)
        {
            HideModal();
            modalTaskSource?.TrySetResult(false);
        }

        // ------------------------------------------------------------------
        // Выбор региона и переключение
        // ------------------------------------------------------------------

        private async void ComRegionButton_Click(object sender, RoutedEventArgs e)
        {
            currentRegion = "com";
            // Saved before the run starts, so the next launch skips selection even if this run
            // fails.
            SaveRegion(currentRegion);
            ShowProgress();
            await RunPrestarter();
        }

        private async void RuRegionButton_Click(object sender, RoutedEventArgs e)
        {
            currentRegion = "ru";
            SaveRegion(currentRegion);
            ShowProgress();
            await RunPrestarter();
        }

        private async void ChangeRegionButton_Click(object sender, RoutedEventArgs e)
        {
            // Deleting the region file makes the restarted instance find no region and show the
            // selection panel again.
            bool confirmed = await ShowModalDialog("Сменить регион?", "Приложение будет перезапущено для смены региона.");
            if (confirmed)
            {
                string regionPath = System.IO.Path.Combine(basePath, "prestarter_region.txt");
                if (File.Exists(regionPath))
                    File.Delete(regionPath);

                // Starts a new instance of the same executable before this one shuts down.
                System.Diagnostics.Process.Start(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                Application.Current.Shutdown();
            }
        }

        // ------------------------------------------------------------------
        // Ссылки на сообщество
        // ------------------------------------------------------------------

        private void VkButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://vk.me/quasavik");
        }

        private void DiscordButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://discord.gg/exampleinvite");
        }

        private void TelegramButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://t.me/quasavik");
        }

        private void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute lets the shell pass the link to the default handler, because a
                // URL is not an executable path. Failures are only logged.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                Logger.Write("Не удалось открыть " + url + ": " + Logger.Describe(ex));
            }
        }

        // ------------------------------------------------------------------
        // Основная логика
        // ------------------------------------------------------------------

        private async Task RunPrestarter()
        {
            try
            {
                // A new logic object is created for each run, with fresh event subscriptions.
                logic = new PrestarterLogic(basePath, currentRegion);

                logic.OnStatusChanged += (status) =>
                {
                    // Убираем точки и пробелы в конце статуса.
                    Dispatcher.Invoke(() =>
                    {
                        // For example, "Checking files..." becomes "Checking files". The detail
                        // line is reset on each status change and replaced by file details once
                        // progress arrives.
                        StatusText.Text = (status ?? string.Empty).TrimEnd('.', ' ');
                        DetailText.Text = "Не закрывайте окно до завершения";
                    });
                };

                logic.OnIndeterminateChanged += (on) =>
                {
                    Dispatcher.Invoke(() => SetIndeterminate(on));
                };

                logic.OnProgressChanged += (p) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        // Заливка плавно растёт до доли полной ширины полосы.
                        ProgressFill.BeginAnimation(FrameworkElement.WidthProperty,
                            new DoubleAnimation(ContentWidth * (p.Percent / 100.0), TimeSpan.FromSeconds(0.20)));

                        // The cast truncates, so 99.9 shows as 99 and 100 appears only at exactly
                        // 100.
                        PercentText.Text = ((int)p.Percent).ToString();
                        SpeedText.Text = FormatSpeed(p.BytesPerSecond);
                        DetailText.Text = FormatDetails(p);
                    });
                };

                logic.OnDialogNeeded += async (title, message) =>
                {
                    // The logic's dialog request waits for the user's Yes or No through the
                    // in-window modal.
                    return await ShowModalDialog(title, message);
                };

                await logic.Run();
                // Reached only when Run completes without throwing. Any exception skips the
                // shutdown and goes to the error path.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Describe joins the distinct messages of the exception and its inner exceptions,
                // so the cause is shown and not only the top-level message.
                string summary = Logger.Describe(ex);
                Logger.Write("Престартер остановлен: " + summary);

                // force makes the metrics visible and stops the rolling segment even if the mode
                // already looked determinate.
                SetIndeterminate(false, force: true);
                StatusText.Text = "Не удалось запустить";
                DetailText.Text = summary;

                string text = "Произошла ошибка:\n\n" + summary +
                              "\n\nОбратитесь в поддержку, если проблема повторяется.";
                // The log path is added only when logging was enabled.
                if (!string.IsNullOrEmpty(Logger.Path))
                    text += "\n\nПодробности в файле:\n" + Logger.Path;

                // The window stays open after the user acknowledges, until they close it.
                await ShowMessageDialog("Ошибка", text);
            }
        }

        /// <summary>
        /// Что именно сейчас качается и сколько от этого ещё ждать.
        /// </summary>
        private static string FormatDetails(PrestarterLogic.DownloadProgress p)
        {
            // For example, 3,145,728 of 10,485,760 bytes reads "name • 3.0 МБ из 10.0 МБ". The
            // decimal separator follows the current culture.
            string line = p.FileName + " • " + FormatBytes(p.BytesRead) + " из " + FormatBytes(p.TotalBytes);

            // The time left is shown only when the logic supplies a positive value.
            if (p.Remaining.HasValue && p.Remaining.Value > TimeSpan.Zero)
                line += " • осталось " + FormatEta(p.Remaining.Value);

            return line;
        }

        /// <summary>
        /// Грубая оценка оставшегося времени в секундах, минутах или часах.
        /// </summary>
        private static string FormatEta(TimeSpan left)
        {
            // 45.7 s gives "~45 с" and 0.4 s is raised to "~1 с". 90 s gives "~1 мин", and 3 h 59
            // min gives "~3 ч", because each unit is truncated.
            if (left.TotalSeconds < 60)
                return "~" + Math.Max(1, (int)left.TotalSeconds) + " с";
            if (left.TotalMinutes < 60)
                return "~" + (int)left.TotalMinutes + " мин";
            return "~" + (int)left.TotalHours + " ч";
        }

        private static string FormatBytes(double bytes)
        {
            // Thresholds are binary multiples of 1024. The 1024³ product still fits in an int.
            if (bytes < 1024)
                return string.Format("{0:F0} Б", bytes);
            if (bytes < 1024 * 1024)
                return string.Format("{0:F0} КБ", bytes / 1024);
            if (bytes < 1024 * 1024 * 1024)
                return string.Format("{0:F1} МБ", bytes / 1024 / 1024);
            return string.Format("{0:F2} ГБ", bytes / 1024 / 1024 / 1024);
        }

        /// <summary>
        /// Has no gigabyte step, so 2 GB/s is shown as "2048.0 МБ/с".
        /// </summary>
        private static string FormatSpeed(double bytesPerSecond)
        {
            if (bytesPerSecond < 1024)
                return string.Format("{0:F0} Б/с", bytesPerSecond);
            if (bytesPerSecond < 1024 * 1024)
                return string.Format("{0:F0} КБ/с", bytesPerSecond / 1024);
            return string.Format("{0:F1} МБ/с", bytesPerSecond / 1024 / 1024);
        }
    }
}

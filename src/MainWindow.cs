/*
 * Builds a borderless launcher window entirely in code and stores a nickname and a memory choice
 * in a JSON settings file under a fixed install folder. When the window loads, it checks a status
 * endpoint on a primary server and then on a loopback server. The first server that reports itself
 * online becomes the preferred download source, and this check repeats every five seconds.
 * Pressing the play button validates the nickname. It then downloads and unpacks a portable Java
 * runtime and a client archive when their marker files are missing, writes a JVM argument file and
 * starts javaw with it. BuildUI creates the controls held in fields, and the status, download and
 * launch methods later read and change them, so BuildUI must run before any of those methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace HerobrineLauncher
{
    /// <summary>
    /// Every control is created in code with no markup. The fields below hold only the controls
    /// that other methods must reach after construction.
    /// </summary>
    public class MainWindow : Window
    {
        // Настройки сервера
        private const string SERVER_HOST = "game-host.example";
        /// <summary>
        /// Used only in the shown address text and in the --server and --port launch arguments. The
        /// HTTP status checks and downloads use the two URLs below on their default port.
        /// </summary>
        private const int SERVER_PORT = 42000;
        /// <summary>
        /// Base for both the status check and the downloads. Relative paths such as "/api/status"
        /// and "/client/java.zip" are appended by plain concatenation, so this value must not end
        /// with a slash.
        /// </summary>
        private const string FILE_SERVER_URL = "http://game-host.example";
        /// <summary>
        /// Loopback server, tried after the primary by CheckServerStatusAsync and after the active
        /// server by DownloadFileWithFallbackAsync.
        /// </summary>
        private const string LOCAL_SERVER_URL = "http://127.0.0.1";
        /// <summary>
        /// Absolute folder that receives everything the launcher writes: the settings file, the
        /// Java runtime, the game files and the temporary archives.
        /// </summary>
        private const string ROOT_INSTALL_DIR = @"C:\MinecraftTelvatia";
        /// <summary>
        /// A readonly instance field rather than a const, because Path.Combine is a method call and
        /// cannot be a compile-time constant.
        /// </summary>
        private readonly string CONFIG_FILE = Path.Combine(ROOT_INSTALL_DIR, "launcher_config.json");

        // Конфигурация и текущий сервер
        private LauncherConfig _config = new LauncherConfig();
        /// <summary>
        /// Base URL of the last server whose status check reported online.
        /// DownloadFileWithFallbackAsync tries it first. SetServerOffline does not reset it, so
        /// after a failed round it still holds the last server that answered.
        /// </summary>
        private string _activeServerBase = FILE_SERVER_URL;

        // UI компоненты
        private TextBox _nickBox;
        /// <summary>
        /// Kept parallel to _ramValues: button i selects _ramValues[i], and UpdateRamButtons
        /// indexes both arrays with the same i, so the two arrays must have equal length.
        /// </summary>
        private Button[] _ramButtons;
        /// <summary>
        /// Memory choices in gigabytes. BuildUI pairs them by index with a four-entry label array,
        /// so adding or removing a value also means editing those labels.
        /// </summary>
        private int[] _ramValues = { 2, 4, 6, 8 };
        private Button _playBtn;
        private ProgressBar _progressBar;
        private TextBlock _statusText;
        private TextBlock _progressDetailText;
        private TextBlock _serverStatusText;
        private Ellipse _serverStatusDot;
        private DropShadowEffect _serverDotGlow;

        /// <summary>
        /// Settings are loaded before the UI is built because BuildUI reads _config.Nickname and
        /// _config.RamGB to fill the nickname box and highlight the memory button.
        /// </summary>
        public MainWindow()
        {
            Title = "Тайны Херобрина";
            Width = 860;
            Height = 550;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // WPF throws if AllowsTransparency is true while WindowStyle is anything other than
            // None. The transparent background lets the rounded outer border show its corners
            // instead of a rectangular frame.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.CanMinimize;

            // Включаем ClearType-рендеринг текста на уровне формы
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            this.UseLayoutRounding = true;
            this.SnapsToDevicePixels = true;

            // Any failure here is swallowed, so BuildUI always runs with either the saved values
            // or LauncherConfig defaults.
            LoadConfig();
            BuildUI();

            // Запуск проверки статуса сервера в фоне
            this.Loaded += async (s, e) => 
            {
                // The first check is awaited before the loop starts, so the first periodic check
                // begins five seconds after this one finishes rather than overlapping it.
                await CheckServerStatusAsync();
                StartStatusLoop();
            };
        }

        /// <summary>
        /// A missing file keeps the default instance created at field initialisation. A null result
        /// from the serializer is replaced with a new default, and any read or parse exception
        /// leaves _config as it was before the call.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                if (File.Exists(CONFIG_FILE))
                {
                    string json = File.ReadAllText(CONFIG_FILE, Encoding.UTF8);
                    var serializer = new JavaScriptSerializer();
                    _config = serializer.Deserialize<LauncherConfig>(json) ?? new LauncherConfig();
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates the root folder first because File.WriteAllText does not create directories.
        /// Errors such as a denied write are swallowed, so typing a nickname or clicking a memory
        /// button never shows an error. It is called on every nickname change and every memory
        /// click, so the file always holds the latest values.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                Directory.CreateDirectory(ROOT_INSTALL_DIR);
                var serializer = new JavaScriptSerializer();
                string json = serializer.Serialize(_config);
                File.WriteAllText(CONFIG_FILE, json, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Builds four fixed rows: a 42-pixel title bar, a 210-pixel logo, 165 pixels for the
        /// server and nickname panels, and 133 pixels for the play area. Together these are 550
        /// pixels, which matches the window height set in the constructor, so the layout fills the
        /// window exactly.
        /// </summary>
        private void BuildUI()
        {
            // Главный контейнер с закруглениями и рамкой
            var mainBorder = new Border
            {
                CornerRadius = new CornerRadius(16),
                BorderThickness = new Thickness(1.5),
                BorderBrush = new SolidColorBrush(Color.FromArgb(140, 110, 50, 160)),
                Effect = new DropShadowEffect
                {
                    Color = Color.FromRgb(8, 8, 12),
                    BlurRadius = 35,
                    ShadowDepth = 6,
                    Opacity = 0.95
                }
            };

            var gradient = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1)
            };
            gradient.GradientStops.Add(new GradientStop(Color.FromRgb(11, 13, 19), 0.0));
            gradient.GradientStops.Add(new GradientStop(Color.FromRgb(17, 19, 29), 0.5));
            gradient.GradientStops.Add(new GradientStop(Color.FromRgb(22, 16, 32), 1.0));
            mainBorder.Background = gradient;

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(42) }); // TitleBar
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(210) }); // Logo
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(165) }); // Server/Nick
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(133) }); // Play

            // Title Bar для перетаскивания
            var titleBar = new Grid
            {
                Background = Brushes.Transparent
            };
            // Lets the user move the window, which has no system title bar. The ButtonState check
            // matters because DragMove throws when the left button is not held down.
            titleBar.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                    DragMove();
            };

            var titleLogo = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(18, 10, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            var titleDot = new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = new SolidColorBrush(Color.FromRgb(180, 140, 255)),
                Margin = new Thickness(0, 0, 8, 0)
            };
            var titleText = new TextBlock
            {
                Text = "ТАЙНЫ ХЕРОБРИНА • ЛАУНЧЕР",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(160, 165, 185))
            };
            titleLogo.Children.Add(titleDot);
            titleLogo.Children.Add(titleText);
            titleBar.Children.Add(titleLogo);

            // Кнопки управления окном
            var winButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 4, 12, 0)
            };
            // These two buttons stand in for the minimise and close controls that WindowStyle.None
            // removes. Closing the main window ends the application.
            var minBtn = CreateWinButton("—", (s, e) => WindowState = WindowState.Minimized);
            var closeBtn = CreateWinButton("✕", (s, e) => Close());
            // The hover colours are set directly on the button, so the white from CreateWinButton
            // is restored when the pointer leaves.
            closeBtn.MouseEnter += (s, e) => closeBtn.Foreground = Brushes.Red;
            closeBtn.MouseLeave += (s, e) => closeBtn.Foreground = Brushes.White;

            winButtons.Children.Add(minBtn);
            winButtons.Children.Add(closeBtn);
            titleBar.Children.Add(winButtons);

            Grid.SetRow(titleBar, 0);
            grid.Children.Add(titleBar);

            // Логотип (Chest + Name emblem)
            var headerPanel = new Grid
            {
                Margin = new Thickness(0, 10, 0, 0)
            };
            // The large logo area also drags the window, so the user can grab more than the thin
            // title bar.
            headerPanel.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                    DragMove();
            };

            var logoGlow = new Ellipse
            {
                Width = 480,
                Height = 160,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Fill = new RadialGradientBrush
                {
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(Color.FromArgb(70, 120, 60, 220), 0.0),
                        new GradientStop(Color.FromArgb(25, 60, 30, 130), 0.6),
                        new GradientStop(Color.FromArgb(0, 0, 0, 0), 1.0)
                    }
                }
            };
            headerPanel.Children.Add(logoGlow);

            // Children are positioned absolutely on a 200 by 135 canvas, and each later child
            // draws over earlier ones. The order of the Add calls therefore sets the layering: the
            // bands, latch and eyes must be added after the face they cover.
            var chestDrawing = new Canvas
            {
                Width = 200,
                Height = 135,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 4, 0, 0)
            };

            // Дно сундука
            var chestBottomBrush = new LinearGradientBrush
            {
                StartPoint = new Point(0.5, 0),
                EndPoint = new Point(0.5, 1)
            };
            chestBottomBrush.GradientStops.Add(new GradientStop(Color.FromRgb(14, 52, 64), 0.0));
            chestBottomBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 9, 28, 35), 1.0));

            // Spans x 10 to 190 and y 100 to 135, so its lower edge sits exactly on the canvas
            // height of 135.
            var chestBottom = new Rectangle { Width = 180, Height = 35, Fill = chestBottomBrush, RadiusX = 2, RadiusY = 2 };
            Canvas.SetLeft(chestBottom, 10);
            Canvas.SetTop(chestBottom, 100);
            chestDrawing.Children.Add(chestBottom);

            // Верхушка сундука
            var chestTop = new Rectangle { Width = 48, Height = 12, Fill = new SolidColorBrush(Color.FromRgb(28, 20, 22)) };
            Canvas.SetLeft(chestTop, 76);
            Canvas.SetTop(chestTop, 96);
            chestDrawing.Children.Add(chestTop);

            // Лицо сундука
            var chestFace = new Rectangle { Width = 96, Height = 96, Fill = new SolidColorBrush(Color.FromRgb(44, 30, 32)) };
            // The face covers x 52 to 148 with its centre at x 100. The side bands at x 52 and x
            // 136, each 12 pixels wide, line up with the face's left and right edges.
            Canvas.SetLeft(chestFace, 52);
            Canvas.SetTop(chestFace, 8);
            chestDrawing.Children.Add(chestFace);

            var chestTopBand = new Rectangle { Width = 96, Height = 24, Fill = new SolidColorBrush(Color.FromRgb(20, 14, 10)) };
            Canvas.SetLeft(chestTopBand, 52);
            Canvas.SetTop(chestTopBand, 8);
            chestDrawing.Children.Add(chestTopBand);

            var chestLeftBand = new Rectangle { Width = 12, Height = 36, Fill = new SolidColorBrush(Color.FromRgb(20, 14, 10)) };
            Canvas.SetLeft(chestLeftBand, 52);
            Canvas.SetTop(chestLeftBand, 32);
            chestDrawing.Children.Add(chestLeftBand);

            var chestRightBand = new Rectangle { Width = 12, Height = 36, Fill = new SolidColorBrush(Color.FromRgb(20, 14, 10)) };
            Canvas.SetLeft(chestRightBand, 136);
            Canvas.SetTop(chestRightBand, 32);
            chestDrawing.Children.Add(chestRightBand);

            // Щеколда
            var lock1 = new Rectangle { Width = 14, Height = 12, Fill = new SolidColorBrush(Color.FromRgb(28, 18, 20)) };
            Canvas.SetLeft(lock1, 93);
            Canvas.SetTop(lock1, 62);
            chestDrawing.Children.Add(lock1);

            var lock2 = new Rectangle { Width = 26, Height = 12, Fill = new SolidColorBrush(Color.FromRgb(24, 16, 18)) };
            Canvas.SetLeft(lock2, 87);
            Canvas.SetTop(lock2, 76);
            chestDrawing.Children.Add(lock2);

            // Белые глаза (в пиксельном стиле)
            var eye1 = new Rectangle
            {
                Width = 24,
                Height = 12,
                Fill = Brushes.White,
                Effect = new DropShadowEffect { Color = Colors.White, BlurRadius = 24, ShadowDepth = 0, Opacity = 1.0 }
            };
            // The eyes span x 64 to 88 and x 112 to 136. Each stops 12 pixels from the face centre
            // at x 100, so the pair is symmetric.
            Canvas.SetLeft(eye1, 64);
            Canvas.SetTop(eye1, 50);
            chestDrawing.Children.Add(eye1);

            var eye2 = new Rectangle
            {
                Width = 24,
                Height = 12,
                Fill = Brushes.White,
                Effect = new DropShadowEffect { Color = Colors.White, BlurRadius = 24, ShadowDepth = 0, Opacity = 1.0 }
            };
            Canvas.SetLeft(eye2, 112);
            Canvas.SetTop(eye2, 50);
            chestDrawing.Children.Add(eye2);

            headerPanel.Children.Add(chestDrawing);

            var namePanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 8)
            };
            var logoNameText = new TextBlock
            {
                Text = "ТАЙНЫ ХЕРОБРИНА",
                FontSize = 30,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = new LinearGradientBrush(Color.FromRgb(255, 255, 255), Color.FromRgb(215, 222, 240), 90),
                Effect = new DropShadowEffect { Color = Color.FromRgb(140, 80, 250), BlurRadius = 16, ShadowDepth = 0, Opacity = 0.75 }
            };
            var logoSubText = new TextBlock
            {
                Text = "ОФИЦИАЛЬНАЯ СБОРКА  •  FABRIC 1.20.4  •  ШЕЙДЕРЫ И ТЕКСТУРЫ",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(140, 150, 175)),
                Margin = new Thickness(0, 4, 0, 0)
            };
            namePanel.Children.Add(logoNameText);
            namePanel.Children.Add(logoSubText);
            headerPanel.Children.Add(namePanel);

            Grid.SetRow(headerPanel, 1);
            grid.Children.Add(headerPanel);

            // Контейнер для третьей строки с Сервером и Ником
            var centerGrid = new Grid
            {
                Margin = new Thickness(44, 4, 44, 0)
            };
            // Two star columns with a fixed 20-pixel gap. With the window 860 pixels wide and
            // 44-pixel margins on each side, roughly 750 pixels are split 1 to 1.15, giving about
            // 350 pixels on the left and 400 on the right.
            centerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            centerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            centerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });

            // Колонка Сервера (Слева, без подписи ОЗУ)
            var serverBox = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(150, 18, 22, 34)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18, 14, 18, 14)
            };
            var serverBoxPanel = new StackPanel();

            // Индикатор статуса
            var statusPanel = new StackPanel { Orientation = Orientation.Horizontal };
            // Held in a field so the status methods can recolour the dot's glow without reading it
            // back from the ellipse's Effect property.
            _serverDotGlow = new DropShadowEffect
            {
                Color = Colors.LimeGreen,
                BlurRadius = 12,
                ShadowDepth = 0,
                Opacity = 0.9
            };
            _serverStatusDot = new Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = Brushes.LimeGreen,
                Margin = new Thickness(0, 0, 8, 0),
                Effect = _serverDotGlow
            };
            // Shows online before any check has run. The first CheckServerStatusAsync call
            // overwrites this text with either the player count or the offline state.
            _serverStatusText = new TextBlock
            {
                Text = "СЕРВЕР ОНЛАЙН",
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                Foreground = Brushes.LimeGreen
            };
            statusPanel.Children.Add(_serverStatusDot);
            statusPanel.Children.Add(_serverStatusText);
            serverBoxPanel.Children.Add(statusPanel);

            var serverAddr = new TextBlock
            {
                Text = $"Адрес: {SERVER_HOST}:{SERVER_PORT}",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(180, 190, 215)),
                Margin = new Thickness(0, 6, 0, 0)
            };
            serverBoxPanel.Children.Add(serverAddr);

            var dirInfo = new TextBlock
            {
                Text = $@"📁 Папка игры: {ROOT_INSTALL_DIR}",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(130, 140, 165)),
                Margin = new Thickness(0, 8, 0, 0)
            };
            serverBoxPanel.Children.Add(dirInfo);

            var graphicsInfo = new TextBlock
            {
                Text = "✦ Моды Sodium & Iris включены для высокого FPS",
                FontSize = 10.5,
                Foreground = new SolidColorBrush(Color.FromRgb(160, 140, 210)),
                Margin = new Thickness(0, 6, 0, 0)
            };
            serverBoxPanel.Children.Add(graphicsInfo);

            serverBox.Child = serverBoxPanel;
            Grid.SetColumn(serverBox, 0);
            centerGrid.Children.Add(serverBox);

            // Колонка Ника и Ram (Справа)
            var rightBox = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(150, 18, 22, 34)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18, 12, 18, 12)
            };
            var rightBoxPanel = new StackPanel();

            var nickLabel = new TextBlock
            {
                Text = "ВАШ ИГРОВОЙ НИК:",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(170, 180, 205)),
                Margin = new Thickness(0, 0, 0, 5)
            };
            rightBoxPanel.Children.Add(nickLabel);

            // The handler is attached after the initializer sets Text from the settings, so
            // filling in the saved nickname does not trigger a save.
            _nickBox = new TextBox
            {
                Text = _config.Nickname,
                Height = 34,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Background = new SolidColorBrush(Color.FromRgb(12, 14, 22)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromArgb(110, 140, 90, 220)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 6, 10, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Stores the trimmed text on every keystroke and writes the file, while the box itself
            // keeps the untrimmed text the user typed.
            _nickBox.TextChanged += (s, e) =>
            {
                _config.Nickname = _nickBox.Text.Trim();
                SaveConfig();
            };
            rightBoxPanel.Children.Add(_nickBox);

            var ramLabel = new TextBlock
            {
                Text = "ВЫДЕЛЕНИЕ ПАМЯТИ (ОЗУ):",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(170, 180, 205)),
                Margin = new Thickness(0, 10, 0, 6)
            };
            rightBoxPanel.Children.Add(ramLabel);

            var ramContainer = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(12, 14, 22)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(80, 140, 100, 220)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(3)
            };
            var ramGrid = new Grid();
            // One equal star column per memory value, so the buttons share the container width
            // evenly.
            foreach (var val in _ramValues)
                ramGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _ramButtons = new Button[_ramValues.Length];
            string[] ramLabels = { "2 ГБ", "4 ГБ ★", "6 ГБ", "8 ГБ" };

            for (int i = 0; i < _ramValues.Length; i++)
            {
                // The value is also placed in Tag. The click handler reads it from the sender
                // rather than from the loop variable, so each button reports its own value.
                int val = _ramValues[i];
                var ramBtn = new Button
                {
                    Content = ramLabels[i],
                    Height = 28,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Cursor = Cursors.Hand,
                    Tag = val
                };
                ramBtn.Click += (s, e) =>
                {
                    // Unboxes Tag as int, which holds because Tag is always set from an int in
                    // _ramValues.
                    _config.RamGB = (int)((Button)s).Tag;
                    UpdateRamButtons();
                    SaveConfig();
                };
                Grid.SetColumn(ramBtn, i);
                ramGrid.Children.Add(ramBtn);
                _ramButtons[i] = ramBtn;
            }
            ramContainer.Child = ramGrid;
            rightBoxPanel.Children.Add(ramContainer);

            // Runs once after every button exists, so the saved RamGB is highlighted at startup. A
            // saved value that matches none of the choices, such as 3, leaves every button in the
            // inactive look.
            UpdateRamButtons();

            rightBox.Child = rightBoxPanel;
            Grid.SetColumn(rightBox, 2);
            centerGrid.Children.Add(rightBox);

            Grid.SetRow(centerGrid, 2);
            grid.Children.Add(centerGrid);

            // Play Section
            var playGrid = new Grid
            {
                Margin = new Thickness(44, 8, 44, 18)
            };
            // Rows of 22, 10 and 52 pixels, plus the 8 and 18 pixel margins, total 110 pixels,
            // which fits inside the 133-pixel play row.
            playGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(22) });
            playGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            playGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });

            // Status
            var statusGrid = new Grid();
            // Both text blocks share one cell. Left and right alignment keep the stage message and
            // the byte count at opposite ends of the same line.
            _statusText = new TextBlock
            {
                Text = "Готов к запуску",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(180, 190, 215)),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            _progressDetailText = new TextBlock
            {
                Text = "",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(140, 150, 175)),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            statusGrid.Children.Add(_statusText);
            statusGrid.Children.Add(_progressDetailText);
            Grid.SetRow(statusGrid, 0);
            playGrid.Children.Add(statusGrid);

            // Progress Bar
            _progressBar = new ProgressBar
            {
                Height = 6,
                Value = 0,
                Maximum = 100,
                Foreground = new LinearGradientBrush(Color.FromRgb(120, 60, 220), Color.FromRgb(60, 200, 130), 0.0),
                Background = new SolidColorBrush(Color.FromArgb(100, 18, 22, 34)),
                BorderThickness = new Thickness(0),
                Visibility = Visibility.Collapsed
            };
            Grid.SetRow(_progressBar, 1);
            playGrid.Children.Add(_progressBar);

            // Кнопка запуска
            _playBtn = new Button
            {
                Content = "ПОДКЛЮЧИТЬСЯ",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Cursor = Cursors.Hand,
                Height = 46,
                Margin = new Thickness(0, 4, 0, 0)
            };

            // Replaces the default button look with a rounded gradient border around a centred
            // content presenter. The template has no triggers, so it looks the same when hovered,
            // pressed or disabled.
            var btnStyle = new Style(typeof(Button));
            var btnTemplate = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.Name = "BtnBorder";
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            borderFactory.SetValue(Border.BackgroundProperty, new LinearGradientBrush(Color.FromRgb(125, 45, 225), Color.FromRgb(75, 25, 160), 45));
            borderFactory.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(160, 190, 120, 255)));
            borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1.2));
            borderFactory.SetValue(Border.EffectProperty, new DropShadowEffect
            {
                Color = Color.FromRgb(120, 50, 210),
                BlurRadius = 16,
                ShadowDepth = 0,
                Opacity = 0.85
            });

            var contentPresenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenterFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPresenterFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(contentPresenterFactory);

            btnTemplate.VisualTree = borderFactory;
            btnStyle.Setters.Add(new Setter(Button.TemplateProperty, btnTemplate));
            _playBtn.Style = btnStyle;

            // OnPlayClickedAsync catches all of its own exceptions, so nothing escapes this async
            // event handler.
            _playBtn.Click += async (s, e) => await OnPlayClickedAsync();

            Grid.SetRow(_playBtn, 2);
            playGrid.Children.Add(_playBtn);

            Grid.SetRow(playGrid, 3);
            grid.Children.Add(playGrid);

            mainBorder.Child = grid;
            this.Content = mainBorder;
        }

        /// <summary>
        /// Rebuilds a fresh style and template for every button on each call instead of toggling
        /// properties. The button whose paired value equals _config.RamGB gets the gradient and
        /// border, and all others get a transparent background and grey text.
        /// </summary>
        private void UpdateRamButtons()
        {
            for (int i = 0; i < _ramButtons.Length; i++)
            {
                var btn = _ramButtons[i];
                int val = _ramValues[i];
                bool isActive = _config.RamGB == val;

                var btnStyle = new Style(typeof(Button));
                var btnTemplate = new ControlTemplate(typeof(Button));
                var borderFactory = new FrameworkElementFactory(typeof(Border));
                borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));

                if (isActive)
                {
                    borderFactory.SetValue(Border.BackgroundProperty, new LinearGradientBrush(Color.FromRgb(124, 58, 237), Color.FromRgb(91, 33, 182), 45));
                    borderFactory.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(196, 181, 253)));
                    borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                    // Foreground is set on the button itself because the template's content
                    // presenter inherits it. This is how the label colour changes with selection.
                    btn.Foreground = Brushes.White;
                }
                else
                {
                    borderFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
                    borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(0));
                    btn.Foreground = new SolidColorBrush(Color.FromRgb(140, 150, 175));
                }

                var contentPresenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
                contentPresenterFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                contentPresenterFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
                borderFactory.AppendChild(contentPresenterFactory);

                btnTemplate.VisualTree = borderFactory;
                btnStyle.Setters.Add(new Setter(Button.TemplateProperty, btnTemplate));
                btn.Style = btnStyle;
            }
        }

        /// <summary>
        /// Builds the flat caption buttons used for minimise and close. The caller's handler is
        /// attached directly to Click.
        /// </summary>
        private Button CreateWinButton(string text, RoutedEventHandler onClick)
        {
            var btn = new Button
            {
                Content = text,
                Width = 32,
                Height = 28,
                FontSize = 13,
                Foreground = Brushes.White,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            btn.Click += onClick;
            return btn;
        }

        /// <summary>
        /// Tries each base URL in order with a 2-second timeout, requesting /api/status and
        /// expecting JSON with an online flag and an optional players map. A timeout, HTTP error or
        /// parse error moves on to the next URL. A reply with online false also moves on, but
        /// without an exception.
        /// </summary>
        private async Task CheckServerStatusAsync()
        {
            // Список серверов для последовательной проверки (Резервный сервер)
            string[] servers = { FILE_SERVER_URL, LOCAL_SERVER_URL };

            foreach (var server in servers)
            {
                try
                {
                    // A new client per attempt, so each attempt gets its own timeout and is
                    // disposed when the attempt ends, whether it succeeds or fails.
                    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2.0) })
                    {
                        string json = await http.GetStringAsync($"{server}/api/status");
                        var serializer = new JavaScriptSerializer();
                        var resp = serializer.Deserialize<ServerStatusResponse>(json);

                        if (resp != null && resp.online)
                        {
                            _activeServerBase = server;
                            // Defaults used when the players map or its keys are missing. For
                            // example, a reply with players online 3 and max 50 shows "(3/50",
                            // while a reply with no players map shows "(0/20".
                            int cur = 0, max = 20;
                            if (resp.players != null)
                            {
                                // Convert.ToInt32 accepts whatever numeric type the serializer
                                // produced for the map value, not only int.
                                if (resp.players.ContainsKey("online")) cur = Convert.ToInt32(resp.players["online"]);
                                if (resp.players.ContainsKey("max")) max = Convert.ToInt32(resp.players["max"]);
                            }

                            _serverStatusText.Text = $"СЕРВЕР ОНЛАЙН  ({cur}/{max} игроков)";
                            _serverStatusText.Foreground = Brushes.LimeGreen;
                            _serverStatusDot.Fill = Brushes.LimeGreen;
                            _serverDotGlow.Color = Colors.LimeGreen;
                            // Returning here skips SetServerOffline. This is the only place
                            // _activeServerBase changes.
                            return; // Сервер найден, выходим из цикла
                        }
                    }
                }
                catch { /* Сервер недоступен, пробуем следующий в списке */ }
            }

            // Если мы здесь, значит оба сервера недоступны
            SetServerOffline();
        }

        /// <summary>
        /// Changes only the indicator to red. The preferred download server is left as it was.
        /// </summary>
        private void SetServerOffline()
        {
            _serverStatusText.Text = "СЕРВЕР ОФЛАЙН";
            _serverStatusText.Foreground = new SolidColorBrush(Color.FromRgb(240, 80, 80));
            _serverStatusDot.Fill = new SolidColorBrush(Color.FromRgb(240, 80, 80));
            _serverDotGlow.Color = Color.FromRgb(240, 80, 80);
        }

        /// <summary>
        /// The loop never exits. Each pass waits five seconds on the thread pool and then hands the
        /// check to the UI thread, because the check writes to controls.
        /// </summary>
        private void StartStatusLoop()
        {
            // Опрос статуса сервера в фоне каждые 5 секунд
            Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(5000);
                    // InvokeAsync with an async lambda completes once the lambda reaches its first
                    // await, so the next five-second wait starts then, not after the check
                    // finishes. The two 2-second timeouts keep a check shorter than that wait.
                    await Dispatcher.InvokeAsync(async () => await CheckServerStatusAsync());
                }
            });
        }

        /// <summary>
        /// Runs the whole install and launch sequence on the UI thread with awaits. Only the
        /// extraction and the process start move to the thread pool, and UI fields are changed only
        /// between those awaits.
        /// </summary>
        private async Task OnPlayClickedAsync()
        {
            string nick = _nickBox.Text.Trim();
            // The length rule applies after trimming. For example, " a " becomes "a" with length 1
            // and is rejected, and a 17-character name is also rejected.
            if (string.IsNullOrWhiteSpace(nick) || nick.Length < 2 || nick.Length > 16)
            {
                MessageBox.Show("Пожалуйста, введите ваш игровой ник (от 2 до 16 символов)!", 
                    "Никнейм", MessageBoxButton.OK, MessageBoxImage.Warning);
                _nickBox.Focus();
                return;
            }

            // Disabling the button blocks a second run while one is in progress. The finally block
            // turns it back on after both success and failure.
            _playBtn.IsEnabled = false;
            _progressBar.Visibility = Visibility.Visible;
            _progressBar.Value = 0;

            try
            {
                Directory.CreateDirectory(ROOT_INSTALL_DIR);
                string runtimeDir = Path.Combine(ROOT_INSTALL_DIR, "runtime");
                string gameDir = Path.Combine(ROOT_INSTALL_DIR, "game");

                // Проверка Java на диске (чтобы лишний раз не скачивать)
                string javawPath = FindJavaw(runtimeDir);

                if (string.IsNullOrEmpty(javawPath))
                {
                    _statusText.Text = "Загрузка портативной Java 21...";
                    string javaZip = Path.Combine(ROOT_INSTALL_DIR, "java_temp.zip");
                    
                    // Tries the active server first, then the others. The progress handler drives
                    // the bar and the byte count during the transfer.
                    await DownloadFileWithFallbackAsync("/client/java.zip", javaZip);

                    _statusText.Text = "Распаковка Java 21...";
                    // Extraction reports no percentage, so the bar switches to indeterminate. The
                    // work runs on the thread pool so the window stays responsive, and the
                    // temporary archive is deleted only after extraction succeeds.
                    _progressBar.IsIndeterminate = true;
                    await Task.Run(() =>
                    {
                        Directory.CreateDirectory(runtimeDir);
                        ExtractZipOverwrite(javaZip, runtimeDir);
                        File.Delete(javaZip);
                    });
                    _progressBar.IsIndeterminate = false;

                    // Пересчитываем путь до javaw.exe после распаковки
                    javawPath = FindJavaw(runtimeDir);
                    if (string.IsNullOrEmpty(javawPath))
                        throw new Exception("Не удалось найти javaw.exe после распаковки Java 21!");
                }

                // Проверка папки игры
                string versionJar = Path.Combine(gameDir, "versions", "1.20.4", "1.20.4.jar");
                string classpathFile = Path.Combine(gameDir, "classpath.json");

                if (!File.Exists(versionJar) || !File.Exists(classpathFile))
                {
                    _statusText.Text = "Загрузка сборки клиента игры (Fabric 1.20.4)...";
                    string clientZip = Path.Combine(ROOT_INSTALL_DIR, "client_temp.zip");

                    await DownloadFileWithFallbackAsync("/client/client.zip", clientZip);

                    _statusText.Text = "Распаковка файлов игры, модов и текстур...";
                    _progressBar.IsIndeterminate = true;
                    await Task.Run(() =>
                    {
                        Directory.CreateDirectory(gameDir);
                        ExtractZipOverwrite(clientZip, gameDir);
                        File.Delete(clientZip);
                    });
                    _progressBar.IsIndeterminate = false;
                }

                // Запуск
                _statusText.Text = "Запуск игры «Тайны Херобрина»...";
                _progressDetailText.Text = $"Подключение к {SERVER_HOST}:{SERVER_PORT}...";
                // Set to 100 before launching because the launch step reports no progress of its
                // own.
                _progressBar.Value = 100;

                // Passes the trimmed nickname checked above and the saved memory choice. Reading
                // the argument list, writing the argument file and starting the process happen off
                // the UI thread.
                await Task.Run(() => LaunchMinecraft(javawPath, gameDir, nick, _config.RamGB));

                _statusText.Text = "Игра успешно запущена! Приятной игры!";
                // The window is only minimised, not closed, two seconds after the game process
                // starts.
                await Task.Delay(2000);
                WindowState = WindowState.Minimized;
            }
            catch (Exception ex)
            {
                // Shows any failure from download, extraction, the Java lookup or the launch, and
                // resets the status text. The progress bar keeps its last state.
                MessageBox.Show($"Ошибка при запуске игры:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                _statusText.Text = "Ошибка запуска";
                _progressDetailText.Text = "";
            }
            finally
            {
                _playBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns null when the folder does not exist. Otherwise it searches every subfolder and
        /// returns the first match in enumeration order, so a layout such as
        /// runtime\jdk\bin\javaw.exe is found, and null is returned when there is no match.
        /// </summary>
        private string FindJavaw(string dir)
        {
            if (!Directory.Exists(dir))
                return null;

            var files = Directory.GetFiles(dir, "javaw.exe", SearchOption.AllDirectories);
            return files.FirstOrDefault();
        }

        private static void ExtractZipOverwrite(string zipPath, string destDir)
        {
            // Распаковка с перезаписью: остатки прерванной распаковки не мешают переустановке
            string root = Path.GetFullPath(destDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // GetFullPath resolves ".." segments. An entry such as ..\a.txt therefore
                    // resolves to the parent of the root, fails the prefix check and stops the
                    // extraction with an IOException. Files already written stay on disk.
                    string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Файл архива вне папки распаковки: " + entry.FullName);
                    // An empty Name means the entry is a directory, with a FullName ending in a
                    // slash. Only the folder is created for it.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    // Parent folders are created for every file because archives may omit separate
                    // directory entries.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // The true argument overwrites existing files, so leftovers from an
                    // interrupted earlier extraction are replaced.
                    entry.ExtractToFile(target, true);
                }
            }
        }

        /// <summary>
        /// Builds the try order with the active server first, then primary, then loopback. Distinct
        /// keeps the first occurrence of each, so an active primary gives the order primary then
        /// loopback, and an active loopback gives loopback then primary. The first success returns;
        /// if all fail, only the last error is rethrown.
        /// </summary>
        private async Task DownloadFileWithFallbackAsync(string relPath, string destPath)
        {
            string[] servers = { _activeServerBase, FILE_SERVER_URL, LOCAL_SERVER_URL };
            Exception lastError = null;

            foreach (var server in servers.Distinct())
            {
                try
                {
                    string url = server + relPath;
                    await DownloadFileWithProgressAsync(url, destPath);
                    return;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }

            // The server list is never empty, so if every attempt failed, lastError holds an
            // exception and the caller sees that failure.
            if (lastError != null)
                throw lastError;
        }

        /// <summary>
        /// Deletes any existing destination first, so a partial file from an earlier attempt does
        /// not remain under that name. Each attempt uses its own WebClient, which is disposed when
        /// the download ends.
        /// </summary>
        private async Task DownloadFileWithProgressAsync(string url, string destPath)
        {
            if (File.Exists(destPath))
                File.Delete(destPath);

            using (var webClient = new System.Net.WebClient())
            {
                // The handler is attached to this client only, so it stops receiving events when
                // the client is disposed.
                webClient.DownloadProgressChanged += OnDownloadProgressChanged;
                await webClient.DownloadFileTaskAsync(new Uri(url), destPath);
            }
        }

        /// <summary>
        /// Uses Dispatcher.Invoke so the update works whichever thread raises the event. For
        /// example, 52428800 of 104857600 bytes shows "50% (50.0 МБ из 100.0 МБ)".
        /// </summary>
        private void OnDownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                _progressBar.Value = e.ProgressPercentage;
                double mbReceived = e.BytesReceived / 1024.0 / 1024.0;
                double mbTotal = e.TotalBytesToReceive / 1024.0 / 1024.0;
                _progressDetailText.Text = $"{e.ProgressPercentage}% ({mbReceived:F1} МБ из {mbTotal:F1} МБ)";
            });
        }

        /// <summary>
        /// Turns the relative paths in classpath.json into absolute ones, writes the JVM options
        /// and game arguments to an argument file, and starts javaw with that file. The method
        /// returns as soon as the process starts and does not wait for it.
        /// </summary>
        private void LaunchMinecraft(string javawExe, string gameDir, string username, int ramGB)
        {
            string classpathJson = Path.Combine(gameDir, "classpath.json");
            if (!File.Exists(classpathJson))
                throw new Exception("Файл classpath.json не найден в папке игры!");

            string json = File.ReadAllText(classpathJson, Encoding.UTF8);
            var serializer = new JavaScriptSerializer();
            // The file must be a JSON array of strings. Each forward-slash path is converted to
            // the platform separator and joined under the game folder, so libraries/a/b.jar
            // becomes gameDir\libraries\a\b.jar.
            var relativePaths = serializer.Deserialize<List<string>>(json);

            var absolutePaths = new List<string>();
            foreach (var relPath in relativePaths)
            {
                string cleanRelPath = relPath.Replace('/', Path.DirectorySeparatorChar);
                absolutePaths.Add(Path.Combine(gameDir, cleanRelPath));
            }

            // Semicolon is the classpath separator java uses on Windows.
            string classpathStr = string.Join(";", absolutePaths);
            string nativesDir = Path.Combine(gameDir, "natives");
            string assetsDir = Path.Combine(gameDir, "assets");

            // Создаем файл аргументов для обхода лимита Windows на длину командной строки
            string argsFile = Path.Combine(gameDir, "launch_args.txt");
            
            // Everything before the main class name is a JVM option, and everything after it is
            // passed to the game. The initial heap is fixed at 1 GB and the maximum follows the
            // choice, so a RamGB of 4 becomes -Xmx4G.
            var argsList = new List<string>
            {
                "-Xms1G",
                $"-Xmx{ramGB}G",
                "-XX:+UseG1GC",
                "-XX:+ParallelRefProcEnabled",
                "-XX:MaxGCPauseMillis=200",
                $"-Djava.library.path={nativesDir}",
                "-cp", classpathStr,
                "net.fabricmc.loader.impl.launch.knot.KnotClient",
                "--username", username,
                "--version", "1.20.4",
                "--gameDir", gameDir,
                "--assetsDir", assetsDir,
                "--assetIndex", "1.20.4",
                "--server", SERVER_HOST,
                "--port", SERVER_PORT.ToString()
            };

            // Кавычим аргументы с пробелами
            var cleanedArgs = argsList.Select(a => a.Contains(" ") ? $"\"{a}\"" : a);
            // Written without a byte order mark, because those bytes would otherwise be read as
            // part of the first option.
            File.WriteAllLines(argsFile, cleanedArgs, new UTF8Encoding(false));

            // The @-path is quoted so an argument file path containing spaces reaches java as one
            // argument. UseShellExecute false runs javaw directly from the working directory set
            // to the game folder.
            var psi = new ProcessStartInfo
            {
                FileName = javawExe,
                Arguments = $"\"@{argsFile}\"",
                WorkingDirectory = gameDir,
                UseShellExecute = false
            };

            Process.Start(psi);
        }
    }
}

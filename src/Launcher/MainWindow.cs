/*
 * Builds and drives a borderless launcher window entirely in code. When the window loads, it
 * restores a locally saved license, rechecks it through ServerClient, then fetches a manifest: its
 * builds fill the channel combo box and its news fills the right panel. Three things decide what
 * the bottom action button says and does: the selected build, the install folder and the license
 * flag. RefreshActionButtonState is called after any of them changes. The button either starts the
 * installed executable or downloads the selected build with progress and cancellation, unpacks a
 * zip into the install folder, and then refreshes itself. The install folder is saved as a small
 * JSON file under the user's local application data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Web.Script.Serialization;

namespace ZoVLauncher
{
    /// <summary>
    /// A window with no markup: BuildUi creates every control, and later code reaches them through
    /// the fields below. Any method that touches a control therefore depends on BuildUi having run
    /// first, which the constructor does before wiring the Loaded handler.
    /// </summary>
    public class MainWindow : Window
    {
        /// <summary>
        /// Created once with a fixed base address; the manifest fetch, license activation and
        /// verification, and build downloads all go through this one instance.
        /// </summary>
        private readonly ServerClient _client;
        /// <summary>
        /// Machine identifier computed once at construction. It is displayed, copied to the
        /// clipboard, and passed with every activation and verification call, so it stays the same
        /// for the window's whole lifetime.
        /// </summary>
        private readonly string _hwid;
        /// <summary>
        /// Current install folder, kept in step with the path text box, whose TextChanged handler
        /// trims and stores it. GetExePath and the download code read it fresh on each call, so a
        /// later edit affects the next action.
        /// </summary>
        private string _installDir;
        /// <summary>
        /// Most recent manifest, replaced on each reload. LoadManifestAsync reads its Online flag
        /// and its Builds and News collections right after the fetch.
        /// </summary>
        private ManifestResult _manifest;
        /// <summary>
        /// Build attached to the selected combo item; only UpdateSelectedBuildUi assigns it. While
        /// it is null, GetExePath falls back to the default executable name and the action button
        /// refuses to download.
        /// </summary>
        private GameBuildInfo _selectedBuild;
        /// <summary>
        /// Cancellation source for the download in progress. A new one is made at the start of each
        /// download, and the cancel button signals whichever one is current.
        /// </summary>
        private CancellationTokenSource _dlCts;
        /// <summary>
        /// Set only through SetLicenseActiveUi. RefreshActionButtonState reads it to choose between
        /// the licensed and unlicensed label and color of the play button.
        /// </summary>
        private bool _licenseActive;

        // UI Controls
        private TextBox _txtKey;
        /// <summary>
        /// Install-path box; its edits update _installDir, the saved settings and the action
        /// button.
        /// </summary>
        private TextBox _txtInstallDir;
        private TextBlock _lblHwid;
        /// <summary>
        /// Badge text; SetLicenseActiveUi changes it together with the badge colors below.
        /// </summary>
        private TextBlock _lblLicStatus;
        private Border _licBadge;
        /// <summary>
        /// Status text in the title bar; LoadManifestAsync replaces its text and color after every
        /// fetch.
        /// </summary>
        private TextBlock _lblServerStatus;
        /// <summary>
        /// Each item's Tag holds its GameBuildInfo, which UpdateSelectedBuildUi reads back on every
        /// selection change.
        /// </summary>
        private ComboBox _cmbChannel;
        private TextBlock _lblBuildDetails;
        /// <summary>
        /// Holds the news cards; LoadManifestAsync clears it before AddNewsCard appends new ones.
        /// </summary>
        private StackPanel _newsPanel;
        private ProgressBar _progressBar;
        private TextBlock _lblProgress;
        private Button _btnActivate;
        private Button _btnAction;
        /// <summary>
        /// Shown only while DownloadAndInstallBuildAsync runs; its finally block collapses it
        /// again.
        /// </summary>
        private Button _btnCancelDl;

        /// <summary>
        /// The order matters: the HWID and saved folder are read before BuildUi so the controls can
        /// show them from the start. The network work waits for Loaded so the window appears before
        /// any request is made.
        /// </summary>
        public MainWindow()
        {
            _client = new ServerClient("https://game-server.example");
            _hwid = LauncherCrypto.GetMachineHwid();
            _installDir = LoadSavedInstallDir();

            Title = "ЗОВ // Игровой Лаунчер";
            Width = 960;
            Height = 640;
            MinWidth = 860;
            MinHeight = 580;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // With no system frame and a transparent background, the rounded root border and its
            // drop shadow become the visible window edge. The custom top bar therefore has to
            // supply dragging, minimize and close.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.CanMinimize;

            BuildUi();
            // Runs InitializeAsync on the UI thread once the window has loaded; its awaits resume
            // on that thread, so it can update controls directly.
            this.Loaded += async (_, __) => await InitializeAsync();
        }

        /// <summary>
        /// Settings file path under the user's local application data, in a subfolder that may not
        /// exist yet; SaveInstallDir creates that folder before writing.
        /// </summary>
        private static string ConfigPath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appData, "ZoV", "launcher_config.json");
        }

        /// <summary>
        /// Returns the saved folder, or the fixed default path when the file is missing,
        /// unreadable, not a JSON object, lacks install_dir, or holds only whitespace. Every
        /// exception is caught, so a damaged settings file never blocks startup.
        /// </summary>
        private static string LoadSavedInstallDir()
        {
            try
            {
                string cfg = ConfigPath();
                if (File.Exists(cfg))
                {
                    var ser = new JavaScriptSerializer();
                    var dict = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(cfg));
                    if (dict != null && dict.ContainsKey("install_dir"))
                    {
                        // Convert.ToString turns a number into text rather than throwing, and a
                        // JSON null into an empty string, which then falls through to the default.
                        string dir = Convert.ToString(dict["install_dir"]);
                        if (!string.IsNullOrWhiteSpace(dir)) return dir;
                    }
                }
            }
            catch { }
            return @"C:\Games\ZoV";
        }

        /// <summary>
        /// Writes a one-key JSON object, for example {"install_dir":"D:\\Games"}, overwriting the
        /// whole file. It runs on every change in the path box, and write errors are ignored so
        /// that typing is never interrupted.
        /// </summary>
        private void SaveInstallDir(string dir)
        {
            try
            {
                string cfg = ConfigPath();
                string folder = Path.GetDirectoryName(cfg);
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                var ser = new JavaScriptSerializer();
                var d = new Dictionary<string, string> { { "install_dir", dir } };
                File.WriteAllText(cfg, ser.Serialize(d));
            }
            catch { }
        }

        /// <summary>
        /// Parses a hex color string such as "#070B0F". ColorConverter throws on a malformed
        /// string; every caller here passes a literal.
        /// </summary>
        private static Color HexColor(string hex)
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }

        /// <summary>
        /// Freezing makes the brush immutable. Recoloring a control therefore means assigning a new
        /// brush, which is what SetLicenseActiveUi and RefreshActionButtonState do.
        /// </summary>
        private static SolidColorBrush BrushHex(string hex)
        {
            var brush = new SolidColorBrush(HexColor(hex));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Replacing the template drops the default button chrome, including its hover and pressed
        /// visuals. What remains is a rounded border, plus the font, colors and hand cursor set on
        /// the button itself.
        /// </summary>
        private Button MakeBtn(string text, string bgHex, string fgHex, double height = 38, double fontSize = 13)
        {
            var b = new Button
            {
                Content = text,
                Height = height,
                Padding = new Thickness(16, 0, 16, 0),
                Background = BrushHex(bgHex),
                Foreground = BrushHex(fgHex),
                FontWeight = FontWeights.Bold,
                FontSize = fontSize,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };

            // Rounded-corner template
            var template = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            // TemplateBinding ties the border's background to the button's Background, so later
            // assignments such as RefreshActionButtonState recoloring _btnAction still show on
            // screen.
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            // Padding is bound the same way, which is why setting Padding to zero on the small
            // square buttons takes effect.
            borderFactory.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
            
            var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            presenterFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenterFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            // A single ContentPresenter centered inside the border displays the button's Content
            // text.
            borderFactory.AppendChild(presenterFactory);
            template.VisualTree = borderFactory;
            b.Template = template;

            return b;
        }

        /// <summary>
        /// Builds the whole visual tree: a three-row grid (52 px title bar, flexible body, 86 px
        /// action bar) inside the rounded root. Every control field is assigned here and handlers
        /// are attached before any manifest or license data exists. Handlers that fire early, such
        /// as the combo's SelectionChanged, therefore have to tolerate empty state.
        /// </summary>
        private void BuildUi()
        {
            var root = new Border
            {
                Background = BrushHex("#070B0F"),
                BorderBrush = BrushHex("#3A3216"),
                BorderThickness = new Thickness(1.2),
                CornerRadius = new CornerRadius(14)
            };
            // ShadowDepth 0 spreads the blur evenly around all four sides instead of offsetting
            // it; this is visible only because the window background is transparent.
            root.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 0,
                Opacity = 0.65,
                Color = Colors.Black
            };

            var mainGrid = new Grid();
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) }); // Top bar
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Center content
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(86) }); // Bottom bar

            // --- TOP BAR (Custom title bar) ---
            var topBar = new Border
            {
                Background = BrushHex("#0B1117"),
                BorderBrush = BrushHex("#1B2735"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(14, 14, 0, 0),
                Padding = new Thickness(18, 0, 12, 0)
            };
            // Because there is no system frame, dragging the top bar is how the window moves.
            // DragMove is valid only while the left button is pressed, hence the state check.
            topBar.MouseLeftButtonDown += (_, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed) DragMove();
            };

            var titleDock = new DockPanel();
            var stackRight = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Docked right and added first, so the title group added last fills the remaining
            // width to its left.
            DockPanel.SetDock(stackRight, Dock.Right);

            var portalBtn = MakeBtn("Портал / Купить 249 ₽", "#1A2532", "#EAB308", 30, 12);
            portalBtn.Margin = new Thickness(0, 0, 8, 0);
            // OpenUrl hands the address to the shell, which opens it in the default browser.
            portalBtn.Click += (_, __) => OpenUrl("https://game-server.example/game/");

            var minBtn = MakeBtn("—", "#16202B", "#CBD5E1", 30, 13);
            minBtn.Width = 34;
            minBtn.Padding = new Thickness(0);
            minBtn.Margin = new Thickness(0, 0, 6, 0);
            // Minimizing is allowed; ResizeMode CanMinimize keeps the window at a fixed size
            // otherwise.
            minBtn.Click += (_, __) => WindowState = WindowState.Minimized;

            var closeBtn = MakeBtn("✕", "#3B171D", "#FCA5A5", 30, 13);
            closeBtn.Width = 34;
            closeBtn.Padding = new Thickness(0);
            closeBtn.Click += (_, __) => Close();

            stackRight.Children.Add(portalBtn);
            stackRight.Children.Add(minBtn);
            stackRight.Children.Add(closeBtn);
            titleDock.Children.Add(stackRight);

            var titleLeft = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            titleLeft.Children.Add(new TextBlock
            {
                Text = "ЗОВ // ИГРОВОЙ ЛАУНЧЕР",
                FontSize = 15,
                FontWeight = FontWeights.Black,
                Foreground = BrushHex("#FDE047"),
                VerticalAlignment = VerticalAlignment.Center
            });
            // Placeholder until LoadManifestAsync replaces it with the online or offline text and
            // color.
            _lblServerStatus = new TextBlock
            {
                Text = "  •  Подключение к game-server.example...",
                FontSize = 12,
                Foreground = BrushHex("#93A4B6"),
                VerticalAlignment = VerticalAlignment.Center
            };
            titleLeft.Children.Add(_lblServerStatus);
            titleDock.Children.Add(titleLeft);

            topBar.Child = titleDock;
            Grid.SetRow(topBar, 0);
            mainGrid.Children.Add(topBar);

            // --- MAIN GRID (COLUMNS) ---
            var grid = new Grid
            {
                Margin = new Thickness(18, 16, 18, 12)
            };
            // Star widths share the space left after the fixed 16 px gap in a ratio of 1.08 to
            // 0.92, which works out to 54% for the left column and 46% for the news column.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.08, GridUnitType.Star) }); // License & Build
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) }); // Gap
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.92, GridUnitType.Star) }); // News

            // Left Side (License & Build settings)
            var leftStack = new StackPanel();

            // License Card
            var licCard = new Border
            {
                Background = BrushHex("#0D141C"),
                BorderBrush = BrushHex("#243342"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 14)
            };

            var licStack = new StackPanel();
            
            var licHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            // Starts in the inactive colors; SetLicenseActiveUi(false, ...) restores exactly these
            // values.
            _licBadge = new Border
            {
                Background = BrushHex("#2D220A"),
                BorderBrush = BrushHex("#A16207"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 3, 8, 3)
            };
            _lblLicStatus = new TextBlock
            {
                Text = "ТРЕБУЕТСЯ АКТИВАЦИЯ",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = BrushHex("#FDE047")
            };
            _licBadge.Child = _lblLicStatus;
            DockPanel.SetDock(_licBadge, Dock.Right);
            licHeader.Children.Add(_licBadge);
            licHeader.Children.Add(new TextBlock
            {
                Text = "ЛИЦЕНЗИЯ И ПРИВЯЗКА К ЖЕЛЕЗУ (HWID)",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = BrushHex("#F3F6F9")
            });
            licStack.Children.Add(licHeader);

            var hwidBlock = new Border
            {
                Background = BrushHex("#070B0F"),
                BorderBrush = BrushHex("#1F2D3D"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 0, 0, 10)
            };
            var hwidDock = new DockPanel();
            var copyHwidBtn = MakeBtn("Копировать HWID", "#1E293B", "#E2E8F0", 28, 11);
            // Copies the identifier so the user can pass it on, and confirms with a dialog that
            // repeats the value.
            copyHwidBtn.Click += (_, __) => {
                Clipboard.SetText(_hwid);
                MessageBox.Show("HWID скопирован в буфер обмена:\n" + _hwid, "ЗОВ Лаунчер", MessageBoxButton.OK, MessageBoxImage.Information);
            };
            DockPanel.SetDock(copyHwidBtn, Dock.Right);
            hwidDock.Children.Add(copyHwidBtn);
            _lblHwid = new TextBlock
            {
                Text = _hwid,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = BrushHex("#38BDF8"),
                VerticalAlignment = VerticalAlignment.Center
            };
            hwidDock.Children.Add(_lblHwid);
            hwidBlock.Child = hwidDock;
            licStack.Children.Add(hwidBlock);

            licStack.Children.Add(new TextBlock
            {
                Text = "Лицензионный ключ (ZOV-BETA-XXXX-XXXX-XXXX или Мастер-ключ):",
                FontSize = 11.5,
                Foreground = BrushHex("#93A4B6"),
                Margin = new Thickness(0, 0, 0, 5)
            });

            var keyDock = new DockPanel();
            _btnActivate = MakeBtn("Активировать ключ", "#EAB308", "#090D11", 36, 12.5);
            _btnActivate.Margin = new Thickness(8, 0, 0, 0);
            // The async handler awaits ActivateKeyClickedAsync, which disables this button for the
            // duration of the request.
            _btnActivate.Click += async (_, __) => await ActivateKeyClickedAsync();
            DockPanel.SetDock(_btnActivate, Dock.Right);
            keyDock.Children.Add(_btnActivate);

            _txtKey = new TextBox
            {
                Height = 36,
                Padding = new Thickness(10, 7, 10, 7),
                Background = BrushHex("#070B0F"),
                Foreground = BrushHex("#FFFFFF"),
                BorderBrush = BrushHex("#2A3B4D"),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            keyDock.Children.Add(_txtKey);
            licStack.Children.Add(keyDock);

            licCard.Child = licStack;
            leftStack.Children.Add(licCard);

            // Build Selection Card
            var buildCard = new Border
            {
                Background = BrushHex("#0D141C"),
                BorderBrush = BrushHex("#243342"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16)
            };
            var buildStack = new StackPanel();
            buildStack.Children.Add(new TextBlock
            {
                Text = "ВЫБОР СБОРКИ И ПАПКИ УСТАНОВКИ",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = BrushHex("#F3F6F9"),
                Margin = new Thickness(0, 0, 0, 10)
            });

            // Empty until LoadManifestAsync fills it; until then no build is selected.
            _cmbChannel = new ComboBox
            {
                Height = 34,
                Margin = new Thickness(0, 0, 0, 8),
                FontSize = 12.5
            };
            // Also fires when LoadManifestAsync clears the items. At that moment
            // UpdateSelectedBuildUi sets _selectedBuild to null, until setting SelectedIndex to 0
            // fires it again with the first item.
            _cmbChannel.SelectionChanged += (_, __) => UpdateSelectedBuildUi();
            buildStack.Children.Add(_cmbChannel);

            _lblBuildDetails = new TextBlock
            {
                Text = "Загрузка списка сборок...",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Foreground = BrushHex("#93A4B6"),
                Margin = new Thickness(0, 0, 0, 10)
            };
            buildStack.Children.Add(_lblBuildDetails);

            buildStack.Children.Add(new TextBlock
            {
                Text = "Папка установки игры:",
                FontSize = 11.5,
                Foreground = BrushHex("#93A4B6"),
                Margin = new Thickness(0, 0, 0, 4)
            });
            var dirDock = new DockPanel();
            var chooseDirBtn = MakeBtn("Обзор...", "#1E293B", "#E2E8F0", 34, 12);
            chooseDirBtn.Margin = new Thickness(8, 0, 0, 0);
            chooseDirBtn.Click += (_, __) => BrowseFolder();
            DockPanel.SetDock(chooseDirBtn, Dock.Right);
            dirDock.Children.Add(chooseDirBtn);

            // The initial text comes from the saved or default folder read in the constructor.
            _txtInstallDir = new TextBox
            {
                Text = _installDir,
                Height = 34,
                Padding = new Thickness(10, 6, 10, 6),
                Background = BrushHex("#070B0F"),
                Foreground = BrushHex("#E2E8F0"),
                BorderBrush = BrushHex("#2A3B4D"),
                FontSize = 12.5,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Attached after Text is set in the initializer, so the startup value is not written
            // back. From then on, every edit, including one made by BrowseFolder, trims the text,
            // saves it and refreshes the action button.
            _txtInstallDir.TextChanged += (_, __) => {
                _installDir = _txtInstallDir.Text.Trim();
                SaveInstallDir(_installDir);
                RefreshActionButtonState();
            };
            dirDock.Children.Add(_txtInstallDir);
            buildStack.Children.Add(dirDock);

            buildCard.Child = buildStack;
            leftStack.Children.Add(buildCard);
            Grid.SetColumn(leftStack, 0);
            grid.Children.Add(leftStack);

            // Right Side (News / Devlog Panel)
            var newsCard = new Border
            {
                Background = BrushHex("#0D141C"),
                BorderBrush = BrushHex("#243342"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16)
            };

            var newsDock = new DockPanel();
            var newsHeaderDock = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var reloadBtn = MakeBtn("↻ Обновить", "#16202B", "#CBD5E1", 26, 11);
            // Reload runs the same manifest fetch as startup, rebuilding both the build list and
            // the news.
            reloadBtn.Click += async (_, __) => await LoadManifestAsync();
            DockPanel.SetDock(reloadBtn, Dock.Right);
            newsHeaderDock.Children.Add(reloadBtn);
            newsHeaderDock.Children.Add(new TextBlock
            {
                Text = "НОВОСТИ РАЗРАБОТКИ И ДОРОЖНАЯ КАРТА",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = BrushHex("#FDE047")
            });
            // Docked to the top so the scroll viewer added after it fills the rest of the card.
            DockPanel.SetDock(newsHeaderDock, Dock.Top);
            newsDock.Children.Add(newsHeaderDock);

            // The news list scrolls vertically; the scroll bar appears only when the cards
            // overflow.
            var newsScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            _newsPanel = new StackPanel();
            newsScroll.Content = _newsPanel;
            newsDock.Children.Add(newsScroll);

            newsCard.Child = newsDock;
            Grid.SetColumn(newsCard, 2);
            grid.Children.Add(newsCard);

            Grid.SetRow(grid, 1);
            mainGrid.Children.Add(grid);

            // --- BOTTOM BAR (Action and Progress) ---
            var botBar = new Border
            {
                Background = BrushHex("#0B1117"),
                BorderBrush = BrushHex("#1B2735"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                CornerRadius = new CornerRadius(0, 0, 14, 14),
                Padding = new Thickness(18, 12, 18, 12)
            };

            var botDock = new DockPanel();

            var actionStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            _btnCancelDl = MakeBtn("Отмена", "#3B171D", "#FCA5A5", 46, 13);
            _btnCancelDl.Margin = new Thickness(0, 0, 10, 0);
            _btnCancelDl.Visibility = Visibility.Collapsed;
            // Only signals the token. How the stop shows up is decided by the download call and
            // the catch block in DownloadAndInstallBuildAsync.
            _btnCancelDl.Click += (_, __) => { if (_dlCts != null) _dlCts.Cancel(); };
            actionStack.Children.Add(_btnCancelDl);

            // The initial label is replaced by RefreshActionButtonState once InitializeAsync
            // finishes.
            _btnAction = MakeBtn("УСТАНОВИТЬ ИГРУ", "#22C55E", "#04130A", 48, 15);
            _btnAction.MinWidth = 240;
            _btnAction.Click += async (_, __) => await MainActionClickedAsync();
            actionStack.Children.Add(_btnAction);
            DockPanel.SetDock(actionStack, Dock.Right);
            botDock.Children.Add(actionStack);

            var progStack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 18, 0)
            };
            _lblProgress = new TextBlock
            {
                Text = "Готово к работе. Выберите сборку или активируйте ключ.",
                FontSize = 12,
                Foreground = BrushHex("#CBD5E1"),
                Margin = new Thickness(0, 0, 0, 6)
            };
            progStack.Children.Add(_lblProgress);

            // Range 0 to 100, matching the percentage computed in the download progress callback.
            _progressBar = new ProgressBar
            {
                Height = 12,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Background = BrushHex("#16202B"),
                Foreground = BrushHex("#22C55E"),
                BorderThickness = new Thickness(0)
            };
            progStack.Children.Add(_progressBar);
            botDock.Children.Add(progStack);

            botBar.Child = botDock;
            Grid.SetRow(botBar, 2);
            mainGrid.Children.Add(botBar);

            root.Child = mainGrid;
            // Setting Content last attaches the finished tree to the window in one step.
            Content = root;
        }

        /// <summary>
        /// Restores a saved license first so the badge shows at once, then asks the server to
        /// confirm it. A failed check downgrades the badge and shows the server's message. The
        /// manifest is loaded either way, and the button is refreshed last because the selected
        /// build changes the executable path.
        /// </summary>
        private async Task InitializeAsync()
        {
            if (LauncherCrypto.TryLoadSavedLicense(_hwid, out string savedKey, out string exp, out string msg))
            {
                _txtKey.Text = savedKey;
                // A saved message of "owner_master" shows the owner badge; any other message shows
                // the lifetime-license label.
                SetLicenseActiveUi(true, msg == "owner_master" ? "МАСТЕР-КЛЮЧ ВЛАДЕЛЬЦА" : "ПОЖИЗНЕННАЯ ЛИЦЕНЗИЯ");
                
                // Quick verify of the saved key with the server
                var quickVerify = await _client.VerifySavedLicenseAsync(savedKey, _hwid);
                // Only a negative answer changes the UI; on success the locally restored badge
                // stays as it is.
                if (!quickVerify.Ok)
                {
                    SetLicenseActiveUi(false, "ТРЕБУЕТСЯ ПРОВЕРКА");
                    _lblProgress.Text = quickVerify.Message;
                }
            }
            await LoadManifestAsync();
            RefreshActionButtonState();
        }

        /// <summary>
        /// The only place _licenseActive is set, so the flag, the badge colors and the action
        /// button are updated together and stay in agreement.
        /// </summary>
        private void SetLicenseActiveUi(bool active, string badgeText)
        {
            _licenseActive = active;
            _lblLicStatus.Text = badgeText;
            if (active)
            {
                _licBadge.Background = BrushHex("#0D2F1C");
                _licBadge.BorderBrush = BrushHex("#22C55E");
                _lblLicStatus.Foreground = BrushHex("#86EFAC");
            }
            else
            {
                _licBadge.Background = BrushHex("#2D220A");
                _licBadge.BorderBrush = BrushHex("#A16207");
                _lblLicStatus.Foreground = BrushHex("#FDE047");
            }
            RefreshActionButtonState();
        }

        /// <summary>
        /// Fetches the manifest and rebuilds both lists from it. Each build becomes a combo item
        /// labelled like "Title (v0.7.5-zbt)", and the first one is selected. With no builds, one
        /// built-in portable build is offered so the action button still has something to download.
        /// News is replaced the same way, or a single roadmap card is shown instead.
        /// </summary>
        private async Task LoadManifestAsync()
        {
            _lblServerStatus.Text = "  •  Синхронизация с DE-RZ9-3...";
            _manifest = await _client.FetchManifestAsync();

            // The Online flag only picks the status text and color; the lists below are filled the
            // same way in both cases.
            if (_manifest.Online)
            {
                _lblServerStatus.Text = "  •  Сервер DE-RZ9-3 онлайн (game-server.example)";
                _lblServerStatus.Foreground = BrushHex("#86EFAC");
            }
            else
            {
                _lblServerStatus.Text = "  •  Офлайн-режим (резервная проверка HMAC)";
                _lblServerStatus.Foreground = BrushHex("#FDE047");
            }

            // Populate channel combo
            _cmbChannel.Items.Clear();
            if (_manifest.Builds.Count > 0)
            {
                foreach (var b in _manifest.Builds)
                {
                    _cmbChannel.Items.Add(new ComboBoxItem { Content = string.Format("{0} (v{1})", b.Title, b.Version), Tag = b });
                }
                _cmbChannel.SelectedIndex = 0;
            }
            else
            {
                // Fallback build with a zip URL, so downloading it goes through the unpacking
                // branch and expects the executable at the archive's top level.
                var fallback = new GameBuildInfo {
                    Channel = "zbt_portable",
                    Version = "0.7.5-zbt",
                    Title = "ЗОВ — ЗБТ Сборка (Portable)",
                    DownloadUrl = "https://game-server.example/downloads/zov/ZoV-ZBT-Portable.zip",
                    ExeRelPath = "ZoV.exe",
                    Changelog = "Локальная или предварительно установленная сборка."
                };
                // The label here is the title alone, without the version suffix used for manifest
                // builds.
                _cmbChannel.Items.Add(new ComboBoxItem { Content = fallback.Title, Tag = fallback });
                _cmbChannel.SelectedIndex = 0;
            }

            // Populate News
            _newsPanel.Children.Clear();
            if (_manifest.News.Count > 0)
            {
                foreach (var news in _manifest.News)
                {
                    // The small header line joins the date and tag with a bullet, for example
                    // "date • DEVLOG".
                    AddNewsCard(news.Date + " • " + news.Tag, news.Title, news.Body);
                }
            }
            else
            {
                AddNewsCard("ДОРОЖНАЯ КАРТА", "80 км² ЗБТ (249 ₽) → ОБТ (1 449 ₽) → 676 км² Альфа UE 5.9 (2 490 ₽)", "Лицензия привязывается к HWID вашего ПК навсегда. Все последующие версии открываются без доплат.");
            }
        }

        /// <summary>
        /// Appends one bordered card with a tag line, a wrapping title and a wrapping body. Callers
        /// clear the panel first, so the order of calls is the display order.
        /// </summary>
        private void AddNewsCard(string tag, string title, string body)
        {
            var card = new Border
            {
                Background = BrushHex("#080D12"),
                BorderBrush = BrushHex("#1F2D3D"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 10)
            };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = tag,
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                Foreground = BrushHex("#EAB308")
            });
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = BrushHex("#F3F6F9"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 4)
            });
            stack.Children.Add(new TextBlock
            {
                Text = body,
                FontSize = 12,
                Foreground = BrushHex("#93A4B6"),
                TextWrapping = TextWrapping.Wrap
            });
            card.Child = stack;
            _newsPanel.Children.Add(card);
        }

        /// <summary>
        /// Reads the build back from the selected item's Tag. A positive SizeBytes is shown in
        /// mebibytes: 524288000 / 1048576 gives "500.0 МБ". Zero or less is shown as still pending.
        /// With no selection the details text is left as it was.
        /// </summary>
        private void UpdateSelectedBuildUi()
        {
            var item = _cmbChannel.SelectedItem as ComboBoxItem;
            _selectedBuild = item?.Tag as GameBuildInfo;
            if (_selectedBuild != null)
            {
                string sizeStr = _selectedBuild.SizeBytes > 0 ? string.Format("{0:F1} МБ", _selectedBuild.SizeBytes / 1048576.0) : "уточняется";
                _lblBuildDetails.Text = string.Format("Версия: {0}  •  Размер: {1}\n{2}", _selectedBuild.Version, sizeStr, _selectedBuild.Changelog);
                RefreshActionButtonState();
            }
        }

        /// <summary>
        /// Joins the install folder with the build's relative executable path. The default name is
        /// used when there is no build or its path is empty. A rooted ExeRelPath replaces the
        /// folder entirely, because Path.Combine returns the second path when it is absolute.
        /// </summary>
        private string GetExePath()
        {
            string rel = _selectedBuild != null && !string.IsNullOrEmpty(_selectedBuild.ExeRelPath) ? _selectedBuild.ExeRelPath : "ZoV.exe";
            return Path.Combine(_installDir, rel);
        }

        /// <summary>
        /// Whether the game counts as installed depends only on the executable existing on disk. If
        /// it exists, the button shows the play label, green with a license or yellow without one.
        /// If not, it shows the yellow download label.
        /// </summary>
        private void RefreshActionButtonState()
        {
            string exe = GetExePath();
            bool installed = File.Exists(exe);
            if (installed)
            {
                _btnAction.Content = _licenseActive ? "▶ ИГРАТЬ" : "▶ ЗАПУСТИТЬ (НУЖЕН КЛЮЧ)";
                _btnAction.Background = BrushHex(_licenseActive ? "#22C55E" : "#EAB308");
                _btnAction.Foreground = BrushHex("#04130A");
            }
            else
            {
                _btnAction.Content = "⬇ СКАЧАТЬ И УСТАНОВИТЬ";
                _btnAction.Background = BrushHex("#EAB308");
                _btnAction.Foreground = BrushHex("#090D11");
            }
        }

        /// <summary>
        /// Empty input is rejected before any request is made. Otherwise the button is disabled for
        /// the call and re-enabled in finally, even if the call throws. A role of OWNER or
        /// owner_master picks the owner badge. A rejection marks the badge as a key error and puts
        /// the server's code in the dialog title.
        /// </summary>
        private async Task ActivateKeyClickedAsync()
        {
            string key = _txtKey.Text.Trim();
            if (string.IsNullOrEmpty(key))
            {
                MessageBox.Show("Введите ключ активации ZOV-BETA-XXXX-XXXX-XXXX или Мастер-ключ владельца.", "ЗОВ", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _btnActivate.IsEnabled = false;
            _lblProgress.Text = "Проверка и привязка ключа к HWID на сервере DE-RZ9-3...";

            try
            {
                var result = await _client.ActivateKeyAsync(key, _hwid);
                if (result.Ok)
                {
                    SetLicenseActiveUi(true, (result.Role == "OWNER" || result.Role == "owner_master") ? "МАСТЕР-КЛЮЧ ВЛАДЕЛЬЦА" : "АКТИВИРОВАНО НАВСЕГДА");
                    _lblProgress.Text = result.Message;
                    MessageBox.Show(result.Message + "\n\nСертификат: " + result.Certificate, "Активация «ЗОВ» успешна", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    SetLicenseActiveUi(false, "ОШИБКА КЛЮЧА");
                    _lblProgress.Text = result.Message;
                    MessageBox.Show(result.Message, "Ошибка активации (" + result.Code + ")", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                _btnActivate.IsEnabled = true;
            }
        }

        /// <summary>
        /// One button with two jobs. If the executable exists, it is started with its own folder as
        /// the working directory. Otherwise a build with a download URL is required before the
        /// download starts.
        /// </summary>
        private async Task MainActionClickedAsync()
        {
            string exe = GetExePath();
            if (File.Exists(exe))
            {
                // Launch game
                try
                {
                    // UseShellExecute lets the shell start the file as if it had been
                    // double-clicked; the launcher does not wait for it to exit.
                    Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Не удалось запустить игру: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return;
            }

            if (_selectedBuild == null || string.IsNullOrWhiteSpace(_selectedBuild.DownloadUrl))
            {
                MessageBox.Show("Ссылка на скачивание сборки не задана в манифесте.", "ЗОВ", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await DownloadAndInstallBuildAsync(_selectedBuild);
        }

        /// <summary>
        /// Locks the action button and shows the cancel button, then downloads into the install
        /// folder under the URL's file name. For example, a URL ending in /downloads/x/Build.zip
        /// gives Build.zip; a URL with no file name gives ZoV-Build.zip. The finally block always
        /// unlocks the UI and rechecks whether the game is installed.
        /// </summary>
        private async Task DownloadAndInstallBuildAsync(GameBuildInfo build)
        {
            _dlCts = new CancellationTokenSource();
            _btnAction.IsEnabled = false;
            _btnCancelDl.Visibility = Visibility.Visible;
            _progressBar.Value = 0;

            try
            {
                if (!Directory.Exists(_installDir)) Directory.CreateDirectory(_installDir);
                // new Uri throws on a malformed address; the general catch below reports that as a
                // download error.
                string fileName = Path.GetFileName(new Uri(build.DownloadUrl).LocalPath);
                if (string.IsNullOrWhiteSpace(fileName)) fileName = "ZoV-Build.zip";
                string dlPath = Path.Combine(_installDir, fileName);

                await _client.DownloadFileWithResumeAsync(
                    build.DownloadUrl,
                    dlPath,
                    build.Sha256,
                    (done, total, speedMb) => {
                        // The callback may run off the UI thread, so control updates are
                        // marshalled through Dispatcher.Invoke.
                        this.Dispatcher.Invoke(() =>
                        {
                            // Example: 262144000 of 524288000 bytes gives 50%, shown as "250.0 /
                            // 500.0 МБ (50.0%)". Min keeps the value at or below 100. An unknown
                            // total (zero) shows 0% with "?" as the total.
                            double pct = total > 0 ? Math.Min(100.0, done * 100.0 / total) : 0;
                            _progressBar.Value = pct;
                            string totalMb = total > 0 ? string.Format("{0:F1} МБ", total / 1048576.0) : "?";
                            _lblProgress.Text = string.Format("Скачивание: {0:F1} / {1} ({2:F1}%) · {3:F2} МБ/с", done / 1048576.0, totalMb, pct, speedMb);
                        });
                    },
                    _dlCts.Token
                );

                // Extract if zip
                if (dlPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    // Runs back on the UI thread after the awaited download, so the label can be
                    // set directly.
                    _lblProgress.Text = "Распаковка архива игры...";
                    // Extraction runs on a thread-pool thread so the window keeps responding; the
                    // work reads only dlPath and _installDir.
                    await Task.Run(() =>
                    {
                        using (var archive = System.IO.Compression.ZipFile.OpenRead(dlPath))
                        {
                            // Root path with exactly one trailing separator. Without it, a sibling
                            // folder such as C:\Games\ZoV2 would pass the prefix test for
                            // C:\Games\ZoV.
                            string rootDir = Path.GetFullPath(_installDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                            foreach (var entry in archive.Entries)
                            {
                                // Each entry is resolved to a full path. Entries that land outside
                                // the root, for example through ../ segments, fail the prefix
                                // check and are skipped without any message.
                                string dest = Path.GetFullPath(Path.Combine(_installDir, entry.FullName));
                                if (dest.StartsWith(rootDir, StringComparison.OrdinalIgnoreCase))
                                {
                                    // An empty Name means the entry's FullName ends in a slash,
                                    // i.e. it is a folder, so only the directory is created.
                                    if (string.IsNullOrEmpty(entry.Name))
                                        Directory.CreateDirectory(dest);
                                    else
                                    {
                                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                                        // Overwrite is true, so files left by an earlier install
                                        // are replaced.
                                        entry.ExtractToFile(dest, true);
                                    }
                                }
                            }
                        }
                    });
                    
                    // Cleanup zip file to save space
                    try { File.Delete(dlPath); } catch { }
                    // Set to 100 explicitly, because unpacking does not report progress.
                    _progressBar.Value = 100;
                    _lblProgress.Text = "Игра установлена и готова к запуску!";
                }
                else if (dlPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    _lblProgress.Text = "Запуск установщика...";
                    // An .exe download is started as an installer and not waited on. Files with
                    // other extensions stay in the folder as downloaded.
                    Process.Start(new ProcessStartInfo { FileName = dlPath, UseShellExecute = true });
                }
            }
            catch (OperationCanceledException)
            {
                // A cancellation shows a paused message instead of the error dialog.
                _lblProgress.Text = "Загрузка приостановлена (можно докачать позже).";
            }
            catch (Exception ex)
            {
                // Any other failure, whether in downloading, creating the folder or unpacking,
                // ends up here and shows the exception message both in the label and in a dialog.
                _lblProgress.Text = "Ошибка загрузки: " + ex.Message;
                MessageBox.Show("Ошибка загрузки сборки:\n" + ex.Message, "ЗОВ Лаунчер", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _btnAction.IsEnabled = true;
                _btnCancelDl.Visibility = Visibility.Collapsed;
                // Rechecks the executable so a finished zip install immediately switches the
                // button to play.
                RefreshActionButtonState();
            }
        }

        /// <summary>
        /// Opens at the current folder if it exists, otherwise at the drive root. Accepting writes
        /// the path into the text box, whose TextChanged handler saves it and refreshes the button.
        /// </summary>
        private void BrowseFolder()
        {
            var d = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Выберите папку установки игры «ЗОВ»",
                SelectedPath = Directory.Exists(_installDir) ? _installDir : @"C:\"
            };
            if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _txtInstallDir.Text = d.SelectedPath;
            }
        }

        /// <summary>
        /// Hands the address to the shell's default handler; any failure to open it is ignored.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); } catch { }
        }
    }
}

/*
 * Holds the per-chart and process-wide state of the FuseTrader_Pro indicator, plus small helpers
 * and WPF event handlers that act on that state. Instance fields keep each chart's timers, flash
 * deadlines, cached drawing values and paired WPF/SharpDX colors. Static fields are shared by
 * every instance in the process and come with their own lock objects, such as the halted-account
 * sets, the news event cache and the list of live instances. The Safe* wrappers run one teardown
 * or refresh step and drop any exception, so a caller can run several in a row. Position and order
 * predicates filter by instrument full name, market position and order state, and the mouse, key
 * and timer handlers route input to click mode, dragging, price-line overlays and order actions.
 */
#region Using declarations

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaBitmapEncoder = System.Windows.Media.Imaging.BitmapEncoder;
using MediaBitmapSource = System.Windows.Media.Imaging.BitmapSource;
using MediaButton = System.Windows.Controls.Button;
using MediaCanvas = System.Windows.Controls.Canvas;
using MediaBorder = System.Windows.Controls.Border;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using MediaCornerRadius = System.Windows.CornerRadius;
using MediaDoubleCollection = System.Windows.Media.DoubleCollection;
using MediaDependencyProperty = System.Windows.DependencyProperty;
using MediaDockStyle = System.Windows.Controls.Dock;
using MediaDockPanel = System.Windows.Controls.DockPanel;
using MediaDoubleAnimation = System.Windows.Media.Animation.DoubleAnimation;
using MediaFlowDirection = System.Windows.FlowDirection;
using MediaFrameworkElement = System.Windows.FrameworkElement;
using MediaGrid = System.Windows.Controls.Grid;
using MediaImage = System.Windows.Controls.Image;
using MediaMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MediaMouseEventArgs = System.Windows.Input.MouseEventArgs;
using MediaHorizontalAlignment = System.Windows.HorizontalAlignment;
using MediaInputKeyEventArgs = System.Windows.Input.KeyEventArgs;
using MediaSizeChangedEventArgs = System.Windows.SizeChangedEventArgs;
using MediaOrientation = System.Windows.Controls.Orientation;
using MediaPadding = System.Windows.Thickness;
using MediaPanel = System.Windows.Controls.Panel;
using MediaPenLineCap = System.Windows.Media.PenLineCap;
using MediaRect = System.Windows.Rect;
using MediaRenderTargetBitmap = System.Windows.Media.Imaging.RenderTargetBitmap;
using MediaResizeMode = System.Windows.ResizeMode;
using MediaRoutedEventArgs = System.Windows.RoutedEventArgs;
using MediaScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;
using MediaSizeToContent = System.Windows.SizeToContent;
using MediaStackPanel = System.Windows.Controls.StackPanel;
using MediaStretch = System.Windows.Media.Stretch;
using MediaTextAlignment = System.Windows.TextAlignment;
using MediaTextBox = System.Windows.Controls.TextBox;
using MediaTextBlock = System.Windows.Controls.TextBlock;
using MediaTextWrapping = System.Windows.TextWrapping;
using MediaThickness = System.Windows.Thickness;
using MediaVector = System.Windows.Vector;
using MediaWindow = System.Windows.Window;
using MediaWindowStartupLocation = System.Windows.WindowStartupLocation;
using MediaControlTemplate = System.Windows.Controls.ControlTemplate;
using MediaFontFamily = System.Windows.Media.FontFamily;
using MediaFontStyle = System.Windows.FontStyle;
using MediaFontWeight = System.Windows.FontWeight;
using MediaVisibility = System.Windows.Visibility;
using SDXColor4 = SharpDX.Color4;
using SDXDashStyle = SharpDX.Direct2D1.DashStyle;
using SDXLinearGradientBrushProperties = SharpDX.Direct2D1.LinearGradientBrushProperties;
using SDXRectangleF = SharpDX.RectangleF;
using SDXRenderTarget = SharpDX.Direct2D1.RenderTarget;
using SDXSolidColorBrush = SharpDX.Direct2D1.SolidColorBrush;
using SDXStrokeStyle = SharpDX.Direct2D1.StrokeStyle;
using SDXStrokeStyleProperties = SharpDX.Direct2D1.StrokeStyleProperties;
using SDXTextFormat = SharpDX.DirectWrite.TextFormat;
using SDXTextAlignment = SharpDX.DirectWrite.TextAlignment;
using SDXVector2 = SharpDX.Vector2;
using UiStrings = global::Localization.UiStrings;
using NinjaTrader.Data;
#endregion

//This namespace holds Indicators in this folder and is required. Do not change it. 
namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
    public partial class FuseTrader_Pro : Indicator
    {
        /// <summary>
        /// Each indicator instance gets its own lock object, unlike the static locks further down,
        /// which all instances share.
        /// </summary>
        private readonly object ordersLock = new object();
        private readonly List<Action> pendingActions = new List<Action>();
        /// <summary>
        /// Uses the default comparer, so entries are compared case-sensitively, unlike the static
        /// account sets below.
        /// </summary>
        private readonly HashSet<string> processedPairs = new HashSet<string>();
        /// <summary>
        /// DateTime.MinValue lies before any real time, so an interval measured from it exceeds any
        /// practical threshold. The other "last…" and "…Until" times below start the same way.
        /// </summary>
        private DateTime lastActionTime = DateTime.MinValue;
        private int barLookback = 15;
        private double panelLabelOffsetRightPct = 55d;
        private bool showPriceLabels = true;
        private double panelDragHandleOffsetPct = 5d;
        private List<MediaButton> actionButtons = new List<MediaButton>();
        private DateTime dcaFlashUntil = DateTime.MinValue;
        private bool wasFlat = true;
        private int lockDurationIndex = -1;
        private DateTime tradeLossFlattenUntil = DateTime.MinValue;
        /// <summary>
        /// Keys are matched case-sensitively with the default string comparer, and adding a key
        /// that is already present throws.
        /// </summary>
        private readonly Dictionary<string, Action> commandMap = new Dictionary<string, Action>();
        private DateTime positionFlashUntil = DateTime.MinValue;
        private int panelAddQty = 1;
        private double barScale = 1d;
        private DateTime bidFlashUntil = DateTime.MinValue;
        private DateTime askFlashUntil = DateTime.MinValue;
        private DateTime lastLatencyCheck = DateTime.MinValue;
        private readonly List<UIElement> overlayElements = new List<UIElement>();
        private string diagnosticsLabel = UiStrings.C();
        private DateTime lastDiagnosticsPrint = DateTime.MinValue;
        private DateTime lastAlertUtc = DateTime.MinValue;
        private string priceLabelsKey = UiStrings.C();
        private DateTime lastRunUtc = DateTime.MinValue;
        private int panelAutoBETicks = 10;
        private string counterLabel = UiStrings.tC();
        /// <summary>
        /// Starts at DateTime.MaxValue rather than MinValue, so it lies after any real bar time.
        /// </summary>
        private DateTime barTime = DateTime.MaxValue;
        private string titleText = UiStrings.C();
        private int lastAlertLevel = -1;
        /// <summary>
        /// -1 is a width no drawn fill can have, so it differs from the first real width.
        /// </summary>
        private double lastFillWidth = -1d;
        /// <summary>
        /// Both arrays hold four slots. quickButtons starts as four null entries and quickSizes as
        /// four zeros.
        /// </summary>
        private MediaButton[] quickButtons = new MediaButton[4];
        private int[] quickSizes = new int[4];
        private double lastPreviewX = -1d;
        private double lastPreviewY = -1d;
        /// <summary>
        /// NaN compares unequal to every double, even itself, so the first real badge position or
        /// size always differs from these start values.
        /// </summary>
        private double lastBadgeX = double.NaN;
        private double lastBadgeY = double.NaN;
        private double lastBadgeSize = double.NaN;
        private double dragX = -1d;
        private double dragY = -1d;
        /// <summary>
        /// SharpDX solid color brushes are disposable Direct2D resources and belong to the render
        /// target that created them. Cached entries are therefore tied to that target.
        /// </summary>
        private readonly Dictionary<int, SDXSolidColorBrush> brushCache = new Dictionary<int, SDXSolidColorBrush>();
        private string watermarkText = UiStrings.C();
        /// <summary>
        /// volatile applies only to the list reference: a reader sees whichever list was last
        /// assigned, but the list's contents get no such guarantee.
        /// </summary>
        private volatile List<ColorLabel> labelItems = new List<ColorLabel>();
        /// <summary>
        /// -1 is a font size no text format can have, so it differs from the first real size.
        /// </summary>
        private float labelFormatSize = -1f;
        /// <summary>
        /// Casting -1 gives a value that no named SharpDX DashStyle member has, so it differs from
        /// any real style. The DashStyleHelper field below starts the same way.
        /// </summary>
        private SDXDashStyle dashStyle = (SDXDashStyle)(-1);
        private DashStyleHelper dashHelper = (DashStyleHelper)(-1);
        private float smallTextFormatSize = -1f;
        private string positionKey = UiStrings.C();
        private DateTime lastVerboseLogTime = DateTime.MinValue;
        private string nameKey = UiStrings.OV();
        private DateTime trialEndTime = DateTime.MinValue;
        private DateTime lastCheckTime = DateTime.MinValue;
        private DateTime lastAckTime = DateTime.MinValue;
        private DateTime lastPingTime = DateTime.MinValue;
        private DateTime lastSentTime = DateTime.MinValue;
        private List<FTPNewsEventItem> newsEvents = new List<FTPNewsEventItem>();
        private readonly List<MediaWindow> openWindows = new List<MediaWindow>();
        private List<FTPNewsEventItem> groupedEvents = new List<FTPNewsEventItem>();
        /// <summary>
        /// (-1, -1) lies left of and above every point of the chart's render area, whose
        /// coordinates start at 0.
        /// </summary>
        private SDXVector2 cursorPosition = new SDXVector2(-1f, -1f);
        private string hoverTooltipText = string.Empty;
        private DateTime lastNewsFetch = DateTime.MinValue;
        private List<FTPNewsEventItem> pendingNews = new List<FTPNewsEventItem>();
        private DateTime lastRedNewsRefresh = DateTime.MinValue;
        private bool dcaProtectionEnabled = true;
        /// <summary>
        /// Each WPF brush default has a SharpDX Color4 twin built from the same color through
        /// ToColor4, so the WPF and Direct2D sides start out matching. Changing one default of a
        /// pair means changing its twin too.
        /// </summary>
        private MediaBrush colorPTBrush = MediaBrushes.LimeGreen;
        private SDXColor4 colorPTColor = ToColor4(MediaBrushes.LimeGreen);
        private MediaBrush colorSLBrush = MediaBrushes.Red;
        private SDXColor4 colorSLColor = ToColor4(MediaBrushes.Red);
        private MediaBrush colorStopBrush = MediaBrushes.Pink;
        private SDXColor4 colorStopColor = ToColor4(MediaBrushes.Pink);
        private MediaBrush colorLimitBrush = MediaBrushes.Cyan;
        private SDXColor4 colorLimitColor = ToColor4(MediaBrushes.Cyan);
        private double counterUrgentVolTickPct = 12d;
        /// <summary>
        /// The same RGB (22, 112, 185) builds both the brush and a separate brush passed to
        /// ToColor4. Both literals must change together.
        /// </summary>
        private MediaBrush priceLineBrush = new MediaSolidColorBrush(MediaColor.FromRgb(22, 112, 185));
        private SDXColor4 priceLineColor = ToColor4(new MediaSolidColorBrush(MediaColor.FromRgb(22, 112, 185)));
        private MediaBrush wmBrush = MediaBrushes.White;
        private SDXColor4 wmColor4 = ToColor4(MediaBrushes.White);
        private MediaBrush colorSLHandleBrush = new MediaSolidColorBrush(MediaColor.FromRgb(210, 40, 40));
        private SDXColor4 colorSLHandleColor = ToColor4(new MediaSolidColorBrush(MediaColor.FromRgb(210, 40, 40)));
        private MediaBrush colorPTHandleBrush = new MediaSolidColorBrush(MediaColor.FromRgb(35, 150, 75));
        private SDXColor4 colorPTHandleColor = ToColor4(new MediaSolidColorBrush(MediaColor.FromRgb(35, 150, 75)));
        private MediaBrush highImpactBrush = MediaBrushes.Red;
        private SDXColor4 highImpactColor = ToColor4(MediaBrushes.Red);
        private MediaBrush mediumImpactBrush = MediaBrushes.DarkOrange;
        private SDXColor4 mediumImpactColor = ToColor4(MediaBrushes.DarkOrange);
        private MediaBrush lowImpactBrush = MediaBrushes.Gray;
        private SDXColor4 lowImpactColor = ToColor4(MediaBrushes.Gray);

        /// <summary>
        /// Ten labels, built once when the type is first initialized and shared by all instances.
        /// </summary>
        private static readonly string[] hiddenButtonLabels = new string[] { UiStrings.nn(), UiStrings.uq(), UiStrings.uR(), UiStrings.ur(), UiStrings.uS(), UiStrings.us(), UiStrings.uT(), UiStrings.Ou(), UiStrings.ut(), UiStrings.RY() };
        private static readonly object gridLock = new object();
        private static MediaFrameworkElement activeContent = null;
        /// <summary>
        /// OrdinalIgnoreCase means keys that differ only in letter case share one entry. The same
        /// holds for the two halted-account sets below.
        /// </summary>
        private static readonly Dictionary<string, DateTime[]> lockTimes = new Dictionary<string, DateTime[]>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> haltedAccounts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> targetHaltedAccounts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly MediaSolidColorBrush bidBrush = CreateSolidBrush(36, 20, 23);
        private static readonly MediaSolidColorBrush darkRedBrush = CreateSolidBrush(69, 33, 39);
        private static readonly MediaSolidColorBrush askBrush = CreateSolidBrush(18, 36, 23);
        private static readonly MediaSolidColorBrush flashAskBrush = CreateSolidBrush(27, 66, 40);
        private static readonly MediaDependencyProperty panelProperty = null;
        /// <summary>
        /// Color4 components run from 0 to 1. This one is roughly RGB (18, 95, 128) at full
        /// opacity, for example 0.37254903 × 255 = 95.
        /// </summary>
        private static readonly SDXColor4 entryHandleColor = new SDXColor4(0.07058824f, 0.37254903f, 0.5019608f, 1f);
        private static readonly SDXColor4 defaultTextColor = new SDXColor4(1f, 1f, 1f, 1f);
        /// <summary>
        /// 0.7764706 × 255 = 198, so this is opaque gray (198, 198, 198). gridColor below holds the
        /// same value.
        /// </summary>
        private static readonly SDXColor4 borderColor = new SDXColor4(0.7764706f, 0.7764706f, 0.7764706f, 1f);
        private static DateTime lastGlobalTime = DateTime.MinValue;
        private static readonly MediaSolidColorBrush borderBrush = CreateFrozenBrush(205, 205, 205);
        private static readonly byte[] iconAlphaMask = new byte[] { 0, 0, 28, 40, 0, 0, 0, 0, 0, 0, 0, 40, 28, 0, 0, 36, 216, 239, 60, 0, 0, 0, 0, 0, 60, 239, 216, 36, 18, 209, 255, 255, 239, 60, 0, 0, 0, 60, 240, 255, 255, 209, 0, 60, 240, 255, 255, 240, 60, 0, 60, 240, 255, 255, 240, 60, 0, 0, 60, 240, 255, 255, 240, 104, 240, 255, 255, 240, 60, 0, 0, 0, 0, 60, 240, 255, 255, 254, 255, 255, 240, 60, 0, 0, 0, 0, 0, 0, 60, 243, 255, 255, 255, 243, 60, 0, 0, 0, 0, 0, 0, 0, 60, 243, 255, 255, 255, 243, 60, 0, 0, 0, 0, 0, 0, 60, 240, 255, 255, 254, 255, 255, 240, 60, 0, 0, 0, 0, 60, 240, 255, 255, 240, 104, 240, 255, 255, 240, 60, 0, 0, 60, 240, 255, 255, 240, 60, 0, 60, 240, 255, 255, 240, 60, 18, 209, 255, 255, 240, 60, 0, 0, 0, 60, 240, 255, 255, 209, 0, 37, 218, 240, 60, 0, 0, 0, 0, 0, 60, 240, 218, 37, 0, 0, 28, 40, 0, 0, 0, 0, 0, 0, 0, 40, 28, 0 };
        private static readonly Dictionary<int, double> barPositionCache = new Dictionary<int, double>();
        private static readonly SDXColor4 gridColor = new SDXColor4(0.7764706f, 0.7764706f, 0.7764706f, 1f);
        private static readonly SDXColor4 outlineColor = new SDXColor4(0.8039216f, 0.8039216f, 0.8039216f, 1f);
        /// <summary>
        /// Near-black (30, 30, 30) with alpha 0.92156863, which is 235 of 255.
        /// </summary>
        private static readonly SDXColor4 shadowColor = new SDXColor4(0.11764706f, 0.11764706f, 0.11764706f, 0.92156863f);
        private static readonly SDXColor4 highlightColor = new SDXColor4(1f, 1f, 1f, 1f);
        private static readonly object fileLock = new object();
        /// <summary>
        /// Both arrays are decoded from Base64 during type initialization. A string that is not
        /// valid Base64 throws there, and the type then fails to initialize for every instance.
        /// </summary>
        private static readonly byte[] encodedBlobA = Convert.FromBase64String(UiStrings.uU());
        private static readonly byte[] encodedBlobB = Convert.FromBase64String(UiStrings.uu());
        /// <summary>
        /// Static flags and counters are shared by every instance in the process. isInitialized is
        /// paired with initLock just below.
        /// </summary>
        private static bool isClosingWindowOpen = false;
        private static int activeCount = 0;
        private static bool isInitialized = false;
        private static readonly object initLock = new object();
        private static MediaWindow sharedWindow = null;
        private static readonly List<object> lockedCharts = new List<object>();
        /// <summary>
        /// Built once at type initialization. An invalid pattern string throws there rather than at
        /// first match.
        /// </summary>
        private static readonly Regex keyPattern = new Regex(UiStrings.uV());
        private static readonly MediaSolidColorBrush onBrush = CreateFrozenBrush(MediaColor.FromRgb(22, 112, 185));
        private static readonly MediaSolidColorBrush offBrush = CreateFrozenBrush(MediaColor.FromRgb(58, 62, 82));
        /// <summary>
        /// Alpha 70 of 255, about 27% opacity, over (28, 32, 52).
        /// </summary>
        private static readonly MediaSolidColorBrush cardBrush = CreateFrozenBrush(MediaColor.FromArgb(70, 28, 32, 52));
        private static readonly MediaSolidColorBrush coralBrush = CreateFrozenBrush(MediaColor.FromRgb(224, 90, 90));
        private static readonly MediaSolidColorBrush mutedBrush = CreateFrozenBrush(MediaColor.FromRgb(150, 154, 172));
        /// <summary>
        /// Alpha 230 of 255, about 90% opacity, so the color behind shows through slightly.
        /// </summary>
        private static readonly MediaSolidColorBrush backdropBrush = CreateFrozenBrush(MediaColor.FromArgb(230, 12, 17, 25));
        private static readonly MediaSolidColorBrush defaultTextBrush = CreateFrozenBrush(MediaColor.FromRgb(214, 210, 202));
        private static readonly MediaSolidColorBrush defaultBarBrush = CreateFrozenBrush(MediaColor.FromRgb(74, 69, 80));
        private static readonly MediaSolidColorBrush brickBrush = CreateFrozenBrush(MediaColor.FromRgb(192, 57, 47));
        private static readonly MediaSolidColorBrush defaultUrgentTextBrush = CreateFrozenBrush(MediaColor.FromRgb(232, 86, 74));
        private static readonly MediaSolidColorBrush defaultFillBrush = CreateFrozenBrush(MediaColor.FromRgb(41, 37, 52));
        /// <summary>
        /// Alphas of 10 and 16 over white give only a faint tint on dark backgrounds.
        /// </summary>
        private static readonly MediaSolidColorBrush dividerBackground = CreateFrozenBrush(MediaColor.FromArgb(10, 255, 255, 255));
        private static readonly MediaSolidColorBrush dividerBorderBrush = CreateFrozenBrush(MediaColor.FromArgb(16, 255, 255, 255));
        private static readonly MediaSolidColorBrush wineBrush = CreateFrozenBrush(MediaColor.FromRgb(158, 56, 64));
        private static readonly MediaSolidColorBrush tealBrush = CreateFrozenBrush(MediaColor.FromRgb(64, 158, 172));
        private static readonly MediaSolidColorBrush expandedHeaderBrush = CreateFrozenBrush(MediaColor.FromRgb(150, 108, 196));
        private static readonly MediaSolidColorBrush accentBrush = CreateFrozenBrush(MediaColor.FromRgb(198, 150, 68));
        private static readonly MediaSolidColorBrush sageBrush = CreateFrozenBrush(MediaColor.FromRgb(96, 168, 108));
        private static readonly MediaSolidColorBrush roseBrush = CreateFrozenBrush(MediaColor.FromRgb(196, 96, 96));
        private static readonly MediaSolidColorBrush meadowBrush = CreateFrozenBrush(MediaColor.FromRgb(70, 158, 96));
        /// <summary>
        /// Process-wide news event cache with its timestamp, shared by all instances. The download
        /// counters and locks below belong to the same shared state.
        /// </summary>
        private static List<FTPNewsEventItem> cachedEvents = new List<FTPNewsEventItem>();
        private static DateTime cacheTimestamp = DateTime.MinValue;
        private static readonly object downloadLock = new object();
        private static int downloadFailures = 0;
        private static DateTime lastFailureTime = DateTime.MinValue;
        private static readonly object cacheFileLock = new object();
        private static readonly HashSet<string> alertedKeys = new HashSet<string>();
        private static readonly object alertedKeysLock = new object();
        /// <summary>
        /// Every live FuseTrader_Pro in the process can be listed here, and instanceLock pairs with
        /// this list.
        /// </summary>
        private static readonly List<FuseTrader_Pro> activeInstances = new List<FuseTrader_Pro>();
        private static readonly object instanceLock = new object();
        /// <summary>
        /// Nullable, so "no time set" is null rather than a sentinel date, and it has its own lock.
        /// </summary>
        private static DateTime? placeholderEventTime = null;
        private static readonly object placeholderTimeLock = new object();

        /// <summary>
        /// Runs Teardown and drops any exception. The wrappers below follow the same pattern, so a
        /// caller can run several in a row and a throw in one still lets the next run.
        /// </summary>
        private void SafeTeardown()
        {
            try { Teardown(); }
            catch { }
        }

        private void SafeUnhookChartEvents()
        {
            try { UnhookChartEvents(); }
            catch { }
        }

        private void SafeDetachChartHandlers()
        {
            try { DetachChartHandlers(); }
            catch { }
        }

        private void SafeUnhookMouseMove()
        {
            try { UnhookMouseMove(); }
            catch { }
        }

        /// <summary>
        /// The null-conditional call skips Close when OwnerWindow is null, and any exception from
        /// closing is dropped.
        /// </summary>
        private void SafeCloseWindow()
        {
            try { OwnerWindow?.Close(); }
            catch { }
        }

        /// <summary>
        /// As ShutdownResources does: the news timer stops and the chart-tab handler is detached,
        /// so a removed indicator raises no news popup and a tab switch does not bring its panel back.
        /// </summary>
        private void SafeStopNewsAndTabs()
        {
            try
            {
                // The Tick handler is detached before the reference is dropped, so the stopped
                // timer keeps no link back to this instance.
                if (NewsAlertTimer != null)
                {
                    NewsAlertTimer.Stop();
                    NewsAlertTimer.Tick -= OnAlertTimerTick;
                }
                // Set to null even when it already was null, so the field always ends in the same
                // state.
                NewsAlertTimer = null;
                // If ChartControl or its Parent is null, or the hosting window is not a Chart,
                // chartWindow is null and no tab handler is removed.
                Chart chartWindow = ChartControl?.Parent == null ? null : Window.GetWindow(ChartControl.Parent) as Chart;
                if (chartWindow?.MainTabControl != null)
                    chartWindow.MainTabControl.SelectionChanged -= OnChartTabSelectionChanged;
            }
            catch { }
        }

        private void SafeRefreshStopPanel()
        {
            try { RefreshStopPanel(); }
            catch { }
        }

        private void SafeApplyCounterVisuals()
        {
            try { ApplyCounterVisuals(); }
            catch { }
        }

        /// <summary>
        /// Calls ShowLicenseMenu. Unlike the other wrappers, a failure is printed with its message
        /// rather than silently dropped, and it is still not rethrown.
        /// </summary>
        private void SafeRefreshAccounts()
        {
            try
            {
                ShowLicenseMenu();
            }
            catch (Exception ex)
            {
                Print(UiStrings.uw() + ex.Message);
            }
        }

        /// <summary>
        /// Compares instrument full names with ordinal, case-sensitive string equality. A null
        /// position or a null Instrument throws NullReferenceException, and the predicates below
        /// behave the same way.
        /// </summary>
        private bool IsSameInstrument(Position position)
        {
            return position.Instrument.FullName == Instrument.FullName;
        }

        /// <summary>
        /// Also requires a non-flat position. For example, a long position on the chart's
        /// instrument passes, while a flat one on the same instrument fails.
        /// </summary>
        private bool IsOpenSameInstrument(Position position)
        {
            return position.Instrument.FullName == Instrument.FullName && position.MarketPosition != MarketPosition.Flat;
        }

        /// <summary>
        /// Same test as IsOpenSameInstrument: same instrument and not flat.
        /// </summary>
        private bool IsOpenPositionOnInstrument(Position position)
        {
            return position.Instrument.FullName == Instrument.FullName && position.MarketPosition != MarketPosition.Flat;
        }

        /// <summary>
        /// Matches on instrument alone, so a flat position on the chart's instrument still returns
        /// true.
        /// </summary>
        private bool IsPositionOnInstrument(Position position)
        {
            return position.Instrument.FullName == Instrument.FullName;
        }

        private bool IsInstrumentHeld(Position position)
        {
            return position.Instrument.FullName == Instrument.FullName;
        }

        private bool IsInstrumentOpen(Position position)
        {
            return position.Instrument.FullName == Instrument.FullName && position.MarketPosition != MarketPosition.Flat;
        }

        private bool IsInstrumentMatched(Position position)
        {
            return position.Instrument.FullName == Instrument.FullName;
        }

        private bool IsInstrumentSelected(Position position)
        {
            return position.Instrument.FullName == Instrument.FullName;
        }

        private bool IsInstrumentActive(Position position)
        {
            return position.Instrument.FullName == Instrument.FullName;
        }

        /// <summary>
        /// Same instrument and non-flat test as IsOpenSameInstrument.
        /// </summary>
        private bool IsActiveInstrumentPosition(Position position)
        {
            return position.Instrument.FullName == Instrument.FullName && position.MarketPosition != MarketPosition.Flat;
        }

        private bool IsInstrumentMonitored(Position position)
        {
            return position.Instrument.FullName == Instrument.FullName;
        }

        private bool IsInstrumentEnabled(Position position)
        {
            return position.Instrument.FullName == Instrument.FullName;
        }

        private bool IsNonFlatInstrumentPosition(Position position)
        {
            return position.Instrument.FullName == Instrument.FullName && position.MarketPosition != MarketPosition.Flat;
        }

        private bool IsNonFlatPositionOnInstrument(Position position)
        {
            return position.Instrument.FullName == Instrument.FullName && position.MarketPosition != MarketPosition.Flat;
        }

        /// <summary>
        /// Four filters run in turn: instrument, stop type, name, then state. For example, an
        /// Accepted StopLimit on this instrument whose name IsManagedOrderName rejects passes all
        /// four, while a Limit order fails at the second check.
        /// </summary>
        private bool IsWorkingStopOrder(Order order)
        {
            if (order.Instrument.FullName != Instrument.FullName)
                return false;
            if (order.OrderType != OrderType.StopMarket && order.OrderType != OrderType.StopLimit)
                return false;
            // Orders whose names IsManagedOrderName accepts are excluded even when they are
            // working stops.
            if (IsManagedOrderName(order.Name))
                return false;
            // PartFilled does not count as working here, while ChangePending does.
            return order.OrderState == OrderState.Working || order.OrderState == OrderState.Accepted || order.OrderState == OrderState.ChangePending;
        }

        /// <summary>
        /// Same as IsWorkingStopOrder but without the name filter, so managed stop orders are
        /// included as well.
        /// </summary>
        private bool IsWorkingOrderOfType(Order order)
        {
            if (order.Instrument.FullName != Instrument.FullName)
                return false;
            if (order.OrderType != OrderType.StopMarket && order.OrderType != OrderType.StopLimit)
                return false;
            return order.OrderState == OrderState.Working || order.OrderState == OrderState.Accepted || order.OrderState == OrderState.ChangePending;
        }

        /// <summary>
        /// Any order type counts. The live states are Working, Accepted and PartFilled, so an order
        /// in ChangePending returns false.
        /// </summary>
        private bool IsLiveOrder(Order order)
        {
            return order.Instrument.FullName == Instrument.FullName
                && (order.OrderState == OrderState.Working || order.OrderState == OrderState.Accepted || order.OrderState == OrderState.PartFilled);
        }

        /// <summary>
        /// Same test as IsLiveOrder.
        /// </summary>
        private bool IsLiveInstrumentOrder(Order order)
        {
            return order.Instrument.FullName == Instrument.FullName
                && (order.OrderState == OrderState.Working || order.OrderState == OrderState.Accepted || order.OrderState == OrderState.PartFilled);
        }

        /// <summary>
        /// Counts ChangePending instead of PartFilled, so a partly filled order returns false here
        /// but true in IsLiveOrder.
        /// </summary>
        private bool IsActiveOrder(Order order)
        {
            return order.Instrument.FullName == Instrument.FullName
                && (order.OrderState == OrderState.Working || order.OrderState == OrderState.Accepted || order.OrderState == OrderState.ChangePending);
        }

        /// <summary>
        /// Requires an exact, case-sensitive name match in addition to the instrument and state
        /// tests.
        /// </summary>
        private bool IsNamedEntryOrder(Order order)
        {
            return order.Instrument.FullName == Instrument.FullName
                && order.Name == UiStrings.qQ()
                && (order.OrderState == OrderState.Working || order.OrderState == OrderState.Accepted || order.OrderState == OrderState.ChangePending);
        }

        /// <summary>
        /// Compares the order's OrderId with SymbolName using ordinal equality. Instrument and
        /// state are not checked. The three predicates after this one apply the same test.
        /// </summary>
        private bool IsTrackedOrder(Order order)
        {
            return order.OrderId == SymbolName;
        }

        private bool IsTrackedOrderId(Order order)
        {
            return order.OrderId == SymbolName;
        }

        private bool IsTrackedOrderById(Order order)
        {
            return order.OrderId == SymbolName;
        }

        private bool IsTrackedOrderByKey(Order order)
        {
            return order.OrderId == SymbolName;
        }

        private void OnRefreshMouseDown(object sender, MediaMouseButtonEventArgs e)
        {
            // Marking the event handled stops it from routing further to the chart beneath the
            // control.
            e.Handled = true;
            try
            {
                // Orders are cancelled before ClosePartialPosition is called with 100. If the
                // cancel throws, the close is skipped and only the message is printed.
                CancelAccountOrders();
                ClosePartialPosition(100d);
            }
            catch (Exception ex)
            {
                Print(UiStrings.uv() + ex.Message);
            }
        }

        private void OnPanelMouseDown(object sender, MediaMouseButtonEventArgs e)
        {
            // Handled is set before the action, so the click is consumed even if the action
            // throws.
            e.Handled = true;
            try
            {
                MoveStopToBreakEvenOffset();
            }
            catch (Exception ex)
            {
                Print(UiStrings.uW() + ex.Message);
            }
        }

        /// <summary>
        /// Ticks every 1.5 s on the dispatcher of the calling thread, so it must be called from the
        /// UI thread. No field of this class keeps the host or its timer, so only the host's tick
        /// handler sees them.
        /// </summary>
        private void StartRefreshTimer()
        {
            var host = new RefreshTimerHost();
            host.Indicator = this;
            host.Timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500d) };
            host.Timer.Tick += host.OnTimerTick;
            host.Timer.Start();
        }

        private void ShowTrialExpiryWindow()
        {
            try
            {
                // The host object owns the window and its auto-close timer, so their handlers
                // reach them without fields on this class.
                var host = new TrialWindowHost();

                MediaFontFamily fontFamily = null;
                // A failed font lookup leaves fontFamily null and the window is still shown.
                try
                {
                    fontFamily = GetPanelFontFamily();
                }
                catch
                {
                }

                // Frozen, so the brush can no longer be changed.
                var textBrush = new MediaSolidColorBrush(MediaColor.FromRgb(230, 230, 230));
                textBrush.Freeze();

                // If ChartControl is null, reading its Parent throws here, and the outer catch
                // prints the message, so no window appears.
                host.Window = new NTWindow
                {
                    Caption = UiStrings.uX(),
                    Owner = MediaWindow.GetWindow(ChartControl.Parent) as Chart,
                    IsModal = false,
                    IsMaximizeEnabled = false,
                    IsMinimizeEnabled = false,
                    ResizeMode = MediaResizeMode.NoResize,
                    SizeToContent = MediaSizeToContent.WidthAndHeight,
                    WindowStartupLocation = MediaWindowStartupLocation.CenterOwner
                };
                // With no owning Chart, centering on an owner is impossible, so the window is
                // centered on the screen instead.
                if (host.Window.Owner == null)
                    host.Window.WindowStartupLocation = MediaWindowStartupLocation.CenterScreen;

                // MaxWidth 460 together with TextWrapping.Wrap makes long text break onto new
                // lines instead of widening the window.
                var content = new MediaStackPanel { Margin = new MediaThickness(16d), MaxWidth = 460d };
                content.Children.Add(new MediaTextBlock
                {
                    Text = UiStrings.ux() + FTPTrial.EtText(trialEndTime, UiStrings.R()) + UiStrings.uY(),
                    FontFamily = fontFamily,
                    FontSize = 15d,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = textBrush,
                    TextWrapping = MediaTextWrapping.Wrap,
                    Margin = new MediaThickness(0d, 0d, 0d, 14d)
                });

                var closeButton = new MediaButton
                {
                    Content = UiStrings.Ou(),
                    FontFamily = fontFamily,
                    MinWidth = 70d,
                    HorizontalAlignment = MediaHorizontalAlignment.Right
                };
                closeButton.Click += host.OnCloseClick;
                content.Children.Add(closeButton);

                host.Window.Content = content;
                // Show is non-modal and returns at once, so the timer is created after the window
                // is already visible.
                host.Window.Show();

                // After 12 s the tick calls OnTimerCloseWindow. Closed is wired to OnTimerStop
                // before Start, so closing the window by any route reaches the host's stop
                // handler.
                host.Timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(12d) };
                host.Timer.Tick += host.OnTimerCloseWindow;
                host.Window.Closed += host.OnTimerStop;
                host.Timer.Start();
            }
            catch (Exception ex)
            {
                Print(UiStrings.uy() + ex.Message);
            }
        }

        /// <summary>
        /// Only Escape ends click mode. Handled is not set, so every key, Escape included, keeps
        /// routing.
        /// </summary>
        private void OnEscapeKeyDown(object sender, MediaInputKeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                EndClickMode();
        }

        /// <summary>
        /// Each tick recomputes the overlay. It stops its own timer once ShouldTrackClicks returns
        /// false.
        /// </summary>
        private void OnRefreshTick2(object sender, EventArgs e)
        {
            try
            {
                if (!ShouldTrackClicks())
                {
                    StopRefreshTimer();
                    return;
                }

                // Only one branch runs per tick, in this priority: click-mode preview, then
                // dragging, then the crosshair overlay while the canvas is visible.
                if (IsClickModeActive)
                {
                    ShowClickPreview(lastPreviewX, lastPreviewY);
                }
                else if (PanelHitTarget != default(ChartHitTarget))
                {
                    // A drag whose target is no longer valid is reset, otherwise its price line is
                    // redrawn at the last drag point.
                    if (!IsDragTargetStillValid())
                        ResetDragState();
                    else
                        RefreshPriceLine(dragX, dragY);
                }
                else if (overlayCanvas != null && overlayCanvas.Visibility == MediaVisibility.Visible)
                {
                    ShowPriceLines(CrosshairX, CrosshairY);
                }
            }
            catch
            {
            }
        }

        private void OnHotkeyKeyDown(object sender, MediaInputKeyEventArgs e)
        {
            try
            {
                // Three guards, all of which must pass: the hotkey setting is enabled and click
                // mode is off, the hotkey is armed, and the click modifier is held down.
                if (!EnableClickOrderHotkey || IsClickModeActive)
                    return;
                if (!isHotkeyArmed)
                    return;
                if (!IsClickModifierDown())
                    return;

                // Shows the lines at the current crosshair, then lets UpdateRefreshTimer adjust
                // the timer to the new overlay state.
                ShowPriceLines(CrosshairX, CrosshairY);
                UpdateRefreshTimer();
            }
            catch
            {
            }
        }

        private void OnHotkeyKeyUp(object sender, MediaInputKeyEventArgs e)
        {
            try
            {
                // The overlay hides only once the modifier is no longer down, so releasing some
                // other key while the modifier is held keeps it visible.
                if (!IsClickModifierDown())
                    HideOverlay();
                // Called whether or not the overlay was hidden, so the timer follows the current
                // state after every key release.
                UpdateRefreshTimer();
            }
            catch
            {
            }
        }
    }
}

/*
 * Holds the indicator's state and the small helper classes it uses. The setting fields back
 * NinjaScript properties; the rest are Direct2D resources, WPF parts of the panel, chart and
 * account references, timers, handler delegates and flags, which the other methods of the class
 * create, read and clear. PrepareLayout assigns most of the WPF fields and Teardown sets several
 * of them back to null. Each nested helper carries its inputs in public fields and exposes one
 * method, so a LINQ query, event or dispatcher post can take that method directly. Two static
 * classes supply the news guard texts and append hard-lock changes to a log file under a shared
 * lock.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using UiStrings = Localization.UiStrings;

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
	public partial class FuseTrader_Pro : Indicator
	{
		#region Fields

		/// <summary>Weekly economic calendar read by ParseNewsXml (/weeklyevents/event).</summary>
		private const string FF_WEEK_XML_URL = "https://nfs.faireconomy.media/ff_calendar_thisweek.xml";
		/// <summary>
		/// Fixed User-Agent text; every use sends the same value.
		/// </summary>
		private const string FF_USER_AGENT = "Mozilla/5.0 (Windows NT 10.0; Win64; x64)";
		/// <summary>The impact values the calendar feed carries.</summary>
		private const string IMPACT_HIGH = "High";
		private const string IMPACT_MEDIUM = "Medium";
		private const string IMPACT_OTHER = "Low";
		/// <summary>
		/// Starting text of the news badge; PrepareHeaderParts puts it in HoverTextA before any
		/// news is known.
		/// </summary>
		private const string PL_NO_NEWS_TEXT = "No news";

		// Backing fields of the NinjaScript properties.
		private Brush hardLockBackgroundBrush;
		/// <summary>
		/// Several of these are read only while the panel is built. For example, BE1, BE2, BE3 and
		/// MaxLossTicks end up in the stop button captions, so a later change shows there only
		/// where other code rewrites the caption.
		/// </summary>
		private int counterProgressHeight;
		private FTPAutoBEOffsetMode AutoBreakEvenMode;
		private Brush addSellBrush;
		private int autoBETicks;
		private int labelBgOpacity;
		private Brush cancelPendingBrush;
		private int counterFontSize;
		private int qtyChip1;
		/// <summary>
		/// All five bracket presets have the same shape: a name, stop ticks and three target
		/// tick/quantity pairs, numbered bp1 to bp5. The preset buttons add a sixth, no-preset
		/// entry at index 0.
		/// </summary>
		private string bp1Name;
		private string bp2Name;
		private int bp1T3Ticks;
		private int bp1T3Qty;
		private FTPBracketPreset BracketPreset;
		private int bp1StopTicks;
		private int bp1T1Ticks;
		private int bp1T1Qty;
		private int bp1T2Ticks;
		private int bp1T2Qty;
		private int autoBEFeeBufferMini;
		private int autoBEFeeBufferMicro;
		private FTPClickOrderModifier clickOrderModifier;
		private int bp3T1Qty;
		private int bp5T2Qty;
		private int bp5T1Qty;
		private int bp5T2Ticks;
		private int bp5T3Ticks;
		private int bp5T3Qty;
		private int bp5StopTicks;
		private int bp5T1Ticks;
		private int bp3T3Qty;
		private string bp4Name;
		private FTPDisplayUnit displayUnit;
		private int maxLossTicks;
		private string wmSuffix;
		private Brush addBuyBrush;
		private int qtyChip4;
		private int btnFontSize;
		private string btnFontName;
		private int qtyChip2;
		private bool newsLinesShowHighImpact;
		private bool counterShowBarSizeLabel;
		private bool priceLabelShowTicks;
		private bool counterCountUp;
		private bool debugLogging;
		private bool verboseLog;
		private bool enableClickOrderHotkey;
		private bool wmShowSymbol;
		private bool newsAlertsEnabled;
		private bool diagnosticsEnabled;
		private bool priceLineLock;
		private bool newsLinesShowEur;
		private bool wmShowDescription;
		private bool btnBold;
		private bool panelNativeFont;
		private bool maxDailyLossEnabled;
		private bool dailyTargetEnabled;
		private bool tradePerLossLimitEnabled;
		private bool newsLinesShowOther;
		private bool marketBarBySize;
		private bool showLatencyInPanel;
		private bool enableDragSLPT;
		private bool barCounterCollapsed;
		private bool stopMgmtCollapsed;
		private bool positionSizingCollapsed;
		private bool displayCollapsed;
		private bool redNewsListEnabled;
		private bool tradingWindowEnabled;
		private bool lockCollapsed;
		private bool newsLinesEnabled;
		private bool settingsTabActive;
		private bool scalperTabActive;
		private bool usOpenLockEnabled;
		private bool lockIsHard;
		private bool newsAlertLockEnabled;
		private bool positionSizingEnabled;
		private bool labelFontBold;
		private bool newsLinesShowLowImpact;
		private bool priceLabelShowPrice;
		private bool enableCounterTimeAlert;
		private bool newsLinesShowUsd;
		private bool priceLineEnabled;
		private bool inheritNativeBadgeColor;
		private bool newsLinesShowMediumImpact;
		private bool counterDimWhenFlat;
		private bool priceLabelShowPoints;
		private bool wmShowCustom;
		private bool newsLinesHidePast;
		private bool priceLabelShowQty;
		private bool wmShowExpiry;
		private bool priceLineExtendFull;
		private bool newsAlertTestMode;
		private bool newsAlertShowOther;
		private bool newsAlertShowUsd;
		private bool newsAlertShowEur;
		private bool wmEnabled;
		private bool priceLabelShowCurrency;
		private bool wmItalic;
		private bool wmBold;
		private bool wmShowTimeframe;
		private int maxDcaAddsPerTrade;
		/// <summary>
		/// The guard amounts are doubles shown with format "0", so 1250.6 appears as "$ 1251" in
		/// the guard rows.
		/// </summary>
		private double tradePerLossLimitUsd;
		private double dailyTargetUsd;
		private string labelFontName;
		private long lockUntilTicks;
		private Brush latencyDegradedColor;
		private Brush latencyOptimalColor;
		private Brush latencyCriticalColor;
		private FTPLatencyTerminology latencyTerminology;
		private Brush latencyStableColor;
		private int wmPaddingLeft;
		private DashStyleHelper priceLineDashStyle;
		private Brush counterUrgentTextColor;
		private Brush colorDragInvalid;
		private int dragVerticalGapPx;
		private int dragHandlePadV;
		private double dragHandleOffsetPct;
		private int minOrderDistanceTicks;
		private int bp3T2Qty;
		private int target2;
		private int bp3T2Ticks;
		private int prevBarOffsetTicks;
		private int windowToMin;
		private string windowExchangeTzId;
		private double riskUsd;
		private int usOpenLockDurationMin;
		private double riskUsdStep;
		/// <summary>
		/// Minutes of the day for the trading window; FormatMinutesOfDay turns them into the text
		/// of the From and To pills.
		/// </summary>
		private int windowFromMin;
		private int maxContracts;
		private int manualStopTicks;
		private int newsAlertLockWindowMinutes;
		private int qtyChip3;
		private int be1;
		private int bp4T3Qty;
		private string bp5Name;
		private int bp4T3Ticks;
		private int labelFontSize;
		private int bp4T1Qty;
		private FTPPriceLabelPrefixStyle PriceLabelPrefix;
		private string PriceLabelText;
		private Brush counterAlertTextColor;
		private int labelVerticalOffset;
		private double labelOffsetRightPct;
		private TimeSpan counterTimeAlertLevel;
		private int be2;
		private int be3;
		private int target1;
		private int bp3T1Ticks;
		private int wmPaddingTop;
		private int bp3StopTicks;
		private Brush counterNormalBarColor;
		private Brush counterNormalBackColor;
		private int bp3T3Ticks;
		private int bp2StopTicks;
		private int bp2T1Ticks;
		private int bp2T1Qty;
		private int bp2T2Ticks;
		private float newsLinesWidth;
		private string wmPrefix;
		private int bp4StopTicks;
		private int bp4T1Ticks;
		private string bp3Name;
		private int bp2T2Qty;
		private int bp2T3Ticks;
		private int bp2T3Qty;
		private int smartOffsetTicks;
		private int autoBEOffset;
		private int bp4T2Qty;
		private int priceLineWidth;
		private int smartCandlesBack;
		private string wmCustomText;
		private int alertMinutesBefore;
		private int addQty;
		private Brush counterNormalColor;
		private int bp4T2Ticks;
		private int wmFontSize;
		private FTPWMPosition WatermarkPosition;
		private double maxDailyLossUsd;
		private int maxPositionContracts;
		/// <summary>
		/// global:: resolves FTPNewsLineDashStyle from the global namespace, not from this
		/// indicator's namespace.
		/// </summary>
		private global::FTPNewsLineDashStyle NewsLineDashStyle;
		private int newsLinesBubbleOffsetPx;
		private FTPLatencyContent LatencyContent;
		private int WatermarkOpacityLevel;

		// Panel, chart and order state.
		private SharpDX.Direct2D1.StrokeStyle AccentStrokeStyle;
		/// <summary>
		/// These SharpDX objects wrap unmanaged Direct2D and DirectWrite resources and implement
		/// IDisposable, so replacing one calls for disposing the old value.
		/// </summary>
		private SharpDX.Direct2D1.StrokeStyle SolidStrokeStyle;
		private SharpDX.Direct2D1.StrokeStyle DashedStrokeStyle;
		private SharpDX.DirectWrite.TextFormat WatermarkTextFormat;
		private SharpDX.DirectWrite.TextFormat TooltipTextFormat;
		private SharpDX.DirectWrite.TextFormat PriceLabelTextFormat;
		private SharpDX.DirectWrite.TextFormat HandleTextFormat;
		private int WatermarkFormatTick;
		private int TooltipFormatTick;
		private bool IsFontFallbackReported;
		private bool IsWatermarkFormatBold;
		private bool IsWatermarkFormatItalic;
		private bool IsLabelVisible;
		private bool IsBadgeOverlayPosted;
		private bool IsPriceLineShown;
		private bool IsBadgeOverlayVisible;
		private bool IsEntryBadgeShown;
		private bool IsTargetBadgeShown;
		private bool IsStopBadgeShown;
		private bool IsHoverActive;
		private bool IsValueCached;
		private System.Windows.Rect EntryBadgeBounds;
		private System.Windows.Rect TargetBadgeBounds;
		private System.Windows.Rect StopBadgeBounds;
		private System.Windows.Rect HitRect;
		private double BadgeOverlayX;
		private double BadgeOverlayY;
		private double EntryBadgeX;
		private double CrosshairX;
		private double CrosshairY;
		private double bus;
		private float ScrollOffset;
		private float ScrollSpeed;
		private float LabelX;
		private float LabelY;
		private float LabelWidth;
		private float CounterFill;
		/// <summary>
		/// Reflection handles held in fields, so one lookup can serve many calls.
		/// </summary>
		private System.Reflection.PropertyInfo CachedPriceProperty;
		private System.Reflection.PropertyInfo CachedSizeProperty;
		private System.Reflection.PropertyInfo CachedOpacityProperty;
		private System.Reflection.PropertyInfo buy;
		private System.Reflection.FieldInfo CachedBrushField;
		private System.Reflection.FieldInfo CachedStyleField;
		private System.Reflection.FieldInfo CachedTagField;
		private System.Reflection.MethodInfo buf;
		/// <summary>
		/// Static, so these are shared by every FuseTrader_Pro instance in the process; UtcZone is
		/// the only other static field in this block.
		/// </summary>
		private static System.Windows.Media.Imaging.BitmapSource CachedIconSource;
		private static System.Windows.Media.ImageSource CachedLogoSource;
		private Canvas DragCanvas;
		private Canvas overlayCanvas;
		private Line CrosshairLine;
		private CrosshairType CrosshairStyle;
		/// <summary>
		/// The DispatcherTimer fields tick on the dispatcher thread, where WPF elements can be
		/// touched directly.
		/// </summary>
		private DispatcherTimer CrosshairTimer;
		private DispatcherTimer NewsAlertTimer;
		private DispatcherTimer refreshTimer;
		/// <summary>
		/// RefreshTimer differs from refreshTimer only by case. A System.Threading.Timer calls back
		/// on a thread-pool thread, so its callback can reach WPF elements only through the
		/// dispatcher.
		/// </summary>
		private System.Threading.Timer RefreshTimer;
		private Popup NewsListPopup;
		private StackPanel NewsListPanel;
		private StackPanel ToolPanel;
		/// <summary>
		/// RefreshPriceLabels uses this account when it is set and falls back to FindAccount when
		/// it is null.
		/// </summary>
		private Account account;
		private Account ActiveAccount;
		private Account TrailAccount;
		private ChartScale chartScale;
		private ChartTrader chartTrader;
		private ChartTrader SecondChartTrader;
		private Chart ParentChart;
		private ChartHitTarget PanelHitTarget;
		private MarketPosition CurrentPosition;
		private BarSnapshot PreviousBar;
		private FTPLicMode LicenseMode;
		private string LicenseKey2;
		private string SymbolName;
		private string ActiveSymbol;
		private string TimeZoneId;
		private double lastPrice;
		private double EntryPrice;
		private double ClickModePrice;
		private double TickTrailBestPrice;
		private double LastTradePrice;
		private double AutoBreakEvenStopPrice;
		private double BidPrice;
		private double AskPrice;
		private double ShownBidPrice;
		private double ShownAskPrice;
		private double MaxTickDelayMs;
		private int ActiveOrderCount;
		private int ContractSize;
		private int PositionQuantity;
		private int ProgressIndex;
		private int CounterMode;
		private int CounterBarSeconds;
		private int CounterUrgency;
		private int TickTrailDistance;
		private int RowIndex;
		private int ColumnIndex;
		private int DcaAddCount;
		private int DcaLastSignedQuantity;
		private int ChartSlotIndex;
		private int StartupIndex;
		private int BidSize;
		private int AskSize;
		private int ShownBidSize;
		private int ShownAskSize;
		private int NewsRowCount;
		private TimeZoneInfo ExchangeTimeZone;
		private static TimeZoneInfo UtcZone;
		private object DataContextObject;
		private Window OwnerWindow;
		private Window SettingsWindow;
		private Window ToolWindow;
		private Action RefreshAction;
		private Action OnToolClosed;
		private Action OnHoverClosed;
		private bool IsAccountLinked;
		private bool IsBarTrailOn;
		private bool IsRefreshErrorPrinted;
		private bool IsBreakEven;
		/// <summary>
		/// PrepareLayout passes this flag to ApplyOcoEnabled, and the OCO toggle in the display
		/// settings starts from it.
		/// </summary>
		private bool IsChartAttached;
		private bool IsTickTrailOn;
		private bool IsCrosshairLocked;
		private bool IsAutoBreakEvenOn;
		private bool IsDragging;
		private bool IsExchangeOpen;
		private bool IsFlat;
		private bool IsClickModeActive;
		private bool IsCounterOff;
		private bool IsNewsDataReady;
		private bool IsLicensed;
		private bool IsLong;
		private bool IsMenuOpen;
		private bool IsClickModeBuy;
		private bool IsOfflineMode;
		private bool IsOverlayVisible;
		private bool IsPaused;
		/// <summary>
		/// BuildPanel sets this after attaching the panel and returns early while it is true;
		/// Teardown clears it before anything else.
		/// </summary>
		private bool IsRunning;
		private bool IsScaleLinked;
		private bool IsSearching;
		private bool IsSessionActive;
		private bool IsSettingsOpen;
		private bool IsShort;
		private bool IsSymbolLocked;
		private bool IsAutoBreakEvenMoved;
		private bool IsTrailing;
		private bool IsTrialActive;
		private bool IsTrialExpired;
		private bool IsWindowOpen;
		private bool isHotkeyArmed;
		/// <summary>
		/// True while ApplyQuantityToChart writes into Chart Trader. The write and the change
		/// events it raises run with the flag set, and a finally block resets it.
		/// </summary>
		private bool suppressSync;
		/// <summary>
		/// Handler delegates are kept in fields so that the very instance that was added can be
		/// passed to -= when unhooking.
		/// </summary>
		private MouseButtonEventHandler OnChartMouseDown;
		private MouseButtonEventHandler OnPanelMouseDown2;
		private MouseButtonEventHandler OnTabMouseDown;
		private MouseButtonEventHandler OnButtonMouseDown;
		private MouseButtonEventHandler OnSettingsMouseDown;
		private MouseButtonEventHandler OnSettingsMouseUp;
		private MouseEventHandler OnChartMouseMove;
		private MouseEventHandler OnPanelMouseMove;
		private MouseEventHandler OnTrackMouseMove;
		private MouseEventHandler OnHoverMouseMove;
		private MouseEventHandler OnSettingsMouseMove;
		private KeyEventHandler OnChartKeyDown;
		private KeyEventHandler OnChartKeyUp;
		private KeyEventHandler OnPanelKeyUp;
		private KeyEventHandler OnSettingsKeyDown;
		private ContextMenuEventHandler OnContextMenu;
		/// <summary>
		/// The chart trader's grid. AttachPanelPart adds rows and parts to it; Teardown and
		/// RefreshLayout leave it alone while it is null.
		/// </summary>
		private Grid HeaderGrid;
		/// <summary>
		/// The 46-row grid of the three tabs. PrepareLayout builds it, BuildPanel publishes it as
		/// activeContent, and Teardown sets it to null.
		/// </summary>
		private Grid overlayGrid;
		private Grid ChartOverlayGrid;
		private Grid BodyGrid;
		private Grid CaptionGrid;
		private Grid CenterGrid;
		private Grid ContentGrid;
		private Grid DividerGrid;
		private Grid LeftGrid;
		private Grid RightGrid;
		private Grid MainGrid;
		private Grid SideGrid;
		private Grid PanelGridA;
		private Grid PanelGridB;
		private Grid PriceLadderGrid;
		private Grid ToolbarGrid;
		private ScrollViewer ContentScroller;
		/// <summary>
		/// BuildPanel appends these rows to HeaderGrid in the order FifthRow, HeaderRow,
		/// NewsRowSecond, NewsRowThird, FourthRow, FooterRow. Teardown removes the same six and
		/// sets them to null.
		/// </summary>
		private RowDefinition HeaderRow;
		private RowDefinition FourthRow;
		private RowDefinition FifthRow;
		private RowDefinition FooterRow;
		private RowDefinition NewsRowSecond;
		private RowDefinition NewsRowThird;
		private ColumnDefinition FirstColumn;
		private ColumnDefinition SecondColumn;
		private ColumnDefinition ThirdColumn;
		private ColumnDefinition FourthColumn;
		/// <summary>
		/// Go by where each field is assigned, not by its name. AskBorder is the trade-loss switch,
		/// TopBorder and BottomBorder are the bid and ask boxes, and several others hold the accent
		/// strips that WrapWithAccentBar hands out.
		/// </summary>
		private Border AskBorder;
		private Border BackdropBorder;
		private Border BidBorder;
		private Border BodyLeftBorder;
		private Border BodyRightBorder;
		private Border BottomBorder;
		private Border CaptionBorder;
		private Border CenterBorder;
		private Border ChartBorderB;
		private Border CloseBorder;
		private Border ConnectionBorder;
		private Border CrosshairBorderA;
		private Border CrosshairBorderB;
		private Border CrosshairBorderC;
		private Border DividerBorder;
		private Border DragBorderA;
		private Border DragBorderB;
		private Border FooterBorder;
		private Border GhostBorder;
		private Border HeaderBorder;
		private Border HighBorder;
		private Border NewsListBorder;
		private Border HoverBorderB;
		private Border HoverBorderC;
		private Border HoverBorderD;
		private Border LeftBorder;
		private Border MarkerBorder;
		private Border MidBorder;
		private Border MinBorder;
		private Border OpenBorder;
		private Border OverlayBorder;
		private Border PanelBorderA;
		private Border PanelBorderB;
		private Border PnlBorder;
		private Border PopupBorder;
		private Border RangeBorder;
		private Border RightBorder;
		private Border SectionBorderA;
		private Border SectionBorderB;
		private Border SpreadBorder;
		private Border SummaryBorder;
		private Border TickBorder;
		private Border ToolbarBorder;
		private Border ToolbarLeftBorder;
		private Border ToolbarRightBorder;
		private Border TopBorder;
		private Border TrackBorder;
		private Border ValueBorder;

		private FrameworkElement HintElement;
		private FrameworkElement SectionElement;
		private FrameworkElement MarkerElement;
		private Rectangle TopRule;
		private Rectangle CounterFillBar;
		private Ellipse StatusDot;
		private TextBlock AskText;
		private TextBlock AverageText;
		private TextBlock BidText;
		private TextBlock CaptionText;
		private TextBlock ClockText;
		private TextBlock CopyrightText;
		private TextBlock CountText;
		private TextBlock CrosshairTextA;
		private TextBlock CrosshairTextB;
		private TextBlock CrosshairTextC;
		private TextBlock DrawdownText;
		private TextBlock EquityText;
		private TextBlock ErrorText;
		private TextBlock FooterLinkText;
		private TextBlock FooterText;
		private TextBlock GhostText;
		private TextBlock HighText;
		private TextBlock HintText;
		private TextBlock HoverTextA;
		private TextBlock HoverTextB;
		private TextBlock InfoText;
		private TextBlock JitterText;
		private TextBlock LatencyText;
		private TextBlock LeftLabel;
		private TextBlock LowText;
		private TextBlock MaxText;
		private TextBlock MidText;
		private TextBlock MinText;
		private TextBlock NoteText;
		private TextBlock OpenText;
		private TextBlock PnlLabelText;
		private TextBlock PnlText;
		private TextBlock PopupText;
		private TextBlock PositionText;
		private TextBlock ProgressLabel;
		private TextBlock ProgressText;
		private TextBlock RightLabel;
		private TextBlock SectionTextA;
		private TextBlock SectionTextB;
		private TextBlock SessionText;
		private TextBlock StatusLabel;
		private TextBlock StatusText;
		private TextBlock StopText;
		private TextBlock SubtitleLabel;
		private TextBlock SubtitleText;
		private TextBlock SummaryText;
		private TextBlock TargetText;
		private TextBlock TickText;
		private TextBlock TitleLabel;
		private TextBlock TitleText;
		private TextBlock ToolTitle;
		private TextBlock TotalText;
		private TextBlock TrackText;
		private TextBlock ValueText;
		private TextBlock VersionText;
		private TextBlock VolumeText;
		private TextBlock WarningText;
		/// <summary>
		/// Likewise, SaveButton and CloseButton are the − and + of the US open lock pill.
		/// ShortButton, LongButton, ExitButton and ReverseAllButton are the 15m, 1h, 2h and Session
		/// lock choices.
		/// </summary>
		private Button Trail1Button;
		private Button CloseButton;
		private Button CollapseButton;
		private Button DecreaseButton;
		private Button ExitButton;
		private Button FirstActionButton;
		private Button BarTrailButton;
		private Button FourthActionButton;
		private Button HelpLinkButton;
		private Button IncreaseButton;
		private Button LongButton;
		private Button ModeButtonA;
		private Button ModeButtonB;
		private Button ModeButtonC;
		private Button ModeButtonD;
		private Button MoveStopButton;
		private Button ResetButton;
		private Button ReverseAllButton;
		private Button TrailOffButton;
		private Button SaveButton;
		private Button SecondActionButton;
		private Button Trail2Button;
		private Button ShortButton;
		private Button TabButtonA;
		private Button TabButtonB;
		private Button TabButtonC;
		private Button TabButtonD;
		private Button TabButtonE;
		private Button TabButtonF;
		private Button TabButtonG;
		private Button TabButtonH;
		private Button ThirdActionButton;
		private ComboBox FilterCombo;
		private ComboBox OrderTypeCombo;
		private ComboBox QuantityCombo;
		private ComboBox SortCombo;
		private ComboBox TimeInForceCombo;
		private TextBox NoteInput;
		private TextBox quantityBox;
		/// <summary>
		/// All five hold button styles; TextStyle and BorderStyle come from CreateAccentButtonStyle
		/// with a green and a red accent.
		/// </summary>
		private Style BorderStyle;
		private Style ButtonStyle;
		private Style HeaderStyle;
		private Style TextStyle;
		private Style OverlayStyle;
		private UIElement LicenseActiveBadge;
		/// <summary>
		/// Six preset buttons created by CreatePresetSettings and null until then. This is not the
		/// actionButtons list, which holds entry buttons.
		/// </summary>
		private Button[] ActionButtons;
		/// <summary>
		/// Five level cards, created together with ActionButtons; LevelBorders[0] holds level 1.
		/// </summary>
		private Border[] LevelBorders;
		/// <summary>
		/// Allocated with the object at five slots each; every slot stays null until it is filled.
		/// </summary>
		private TextBlock[] LevelTexts = new TextBlock[5];
		private TextBlock[] TickLabels = new TextBlock[5];

		#endregion

		#region Small types

		/// <summary>Predicates and selectors handed to LINQ and event hookups, created once.</summary>
		private sealed class DelegateCache
		{
			/// <summary>
			/// One shared instance. Its instance methods are handed out as method groups or called
			/// from lambdas, as RefreshPriceLabels does with IsActiveOrder and IsStopOrLimit.
			/// </summary>
			public static readonly DelegateCache Instance = new DelegateCache();
			public static Func<Button, bool> CloseButtonFilter;

			/// <summary>
			/// Both stop types count; limit, market and market-if-touched orders do not.
			/// </summary>
			private static bool IsStop(Order o) { return o.OrderType == OrderType.StopMarket || o.OrderType == OrderType.StopLimit; }

			/// <summary>Names of the stops and targets this indicator places itself.</summary>
			private static bool IsOwnOrderName(string name)
			{
				// Exact, case-sensitive comparison against five names from UiStrings; a null name
				// matches none of them.
				return name == UiStrings.S_InitialStopName() || name == UiStrings.S_ResizedStopName() || name == UiStrings.S_RestoredTargetName()
					|| name == UiStrings.Rb() || name == UiStrings.qQ();
			}

			/// <summary>
			/// A stop counts as unmanaged when its name is none of the five own names, so any stop
			/// placed under a different name lands here. A null name also counts as unmanaged.
			/// </summary>
			internal bool IsUnmanagedStopOrder(Order o) { return IsStop(o) && !IsOwnOrderName(o.Name); }
			/// <summary>
			/// Matches by name alone, whatever the order's type or state.
			/// </summary>
			internal bool IsManagedEntryOrder(Order o) { return IsOwnOrderName(o.Name); }

			internal bool IsActiveOrder(Order o)
			{
				// Seven states count as live. Initialized, CancelPending, Cancelled, Filled and
				// Rejected, among others, return false.
				return o.OrderState == OrderState.Working || o.OrderState == OrderState.Accepted || o.OrderState == OrderState.PartFilled
					|| o.OrderState == OrderState.TriggerPending || o.OrderState == OrderState.Submitted
					|| o.OrderState == OrderState.ChangePending || o.OrderState == OrderState.ChangeSubmitted;
			}

			/// <summary>
			/// Stop market, stop limit and limit orders pass; market and market-if-touched orders
			/// do not.
			/// </summary>
			internal bool IsStopOrLimit(Order o) { return IsStop(o) || o.OrderType == OrderType.Limit; }
			/// <summary>The stop SubmitExitOrders places over the whole position; its targets, restored without OCO, are the named market exits.</summary>
			internal bool IsWholePositionStop(Order o) { return IsStop(o) && o.Name == UiStrings.S_InitialStopName(); }
			/// <summary>
			/// Matches by type and name together, so a stop that carries the restored target's name
			/// is not counted.
			/// </summary>
			internal bool IsRestoredTargetOrder(Order o) { return o.OrderType == OrderType.Limit && o.Name == UiStrings.S_RestoredTargetName(); }
			internal bool IsStopOrder(Order o) { return IsStop(o); }
			internal bool IsLimitOrder(Order o) { return o.OrderType == OrderType.Limit; }
			internal double GetPairPrice(OrderPair pair) { return pair.Price; }
			internal bool IsNotFlat(Position p) { return p.MarketPosition != MarketPosition.Flat; }

			/// <summary>A combo that lists the time-in-force values.</summary>
			internal bool IsTimeInForceCombo(ComboBox combo)
			{
				// Returns true as soon as one non-null item's text equals a TimeInForce name,
				// ignoring case; for example, an item "day" matches Day. An empty combo returns
				// false. The enum names are fetched again for each item.
				foreach (object item in combo.Items)
					if (item != null && Enum.GetNames(typeof(TimeInForce)).Any(n => string.Equals(n, item.ToString(), StringComparison.OrdinalIgnoreCase)))
						return true;
				return false;
			}

			/// <summary>
			/// False for spaces, tabs, line breaks and control characters such as '\0'; letters,
			/// digits and punctuation pass.
			/// </summary>
			internal bool IsVisibleChar(char c) { return !char.IsWhiteSpace(c) && !char.IsControl(c); }

			/// <summary>Chart Trader's own close-position button.</summary>
			internal bool IsCloseButton(Button button) { return string.Equals(button.Content as string, "Close", StringComparison.OrdinalIgnoreCase); }

			/// <summary>Opens the address the clicked button shows.</summary>
			internal void OpenLink(object sender, RoutedEventArgs e)
			{
				// Only a string Content is opened. A button whose content is an element or blank
				// text does nothing, and any exception from Process.Start is swallowed.
				try
				{
					string url = (sender as ContentControl)?.Content as string;
					if (!string.IsNullOrWhiteSpace(url)) System.Diagnostics.Process.Start(url);
				}
				catch { }
			}
		}

		/// <summary>
		/// Holds a window so that closing it can be passed where a parameterless method fits; any
		/// exception from Close is caught, including the one a null Window raises.
		/// </summary>
		private sealed class WindowCloser
		{
			public Window Window;
			internal void CloseWindow() { try { Window.Close(); } catch { } }
		}

		/// <summary>Tracks the cursor over the chart for the news line tooltip.</summary>
		private sealed class MouseMoveContext
		{
			public FuseTrader_Pro Owner;
			public ChartControl Chart;

			internal void OnMouseMove(object sender, MouseEventArgs e)
			{
				// Without a chart panel there is no X offset to subtract, so the move is ignored.
				if (Owner.ChartPanel == null) return;
				Point p = e.GetPosition(Chart);
				// X becomes relative to the chart panel by subtracting ChartPanel.X, while Y stays
				// relative to the chart control.
				Owner.cursorPosition = new SharpDX.Vector2((float)p.X - Owner.ChartPanel.X, (float)p.Y);
				// InvalidateVisual makes the chart render again, so the tooltip follows the new
				// cursor position.
				Chart.InvalidateVisual();
			}
		}

		/// <summary>A badge overlay position posted to the chart's dispatcher.</summary>
		private sealed class BadgeOverlayUpdate
		{
			public FuseTrader_Pro Owner;
			/// <summary>
			/// Each post gets its own object, so its four values stay fixed until Apply runs on the
			/// dispatcher, even if a newer position is computed in the meantime.
			/// </summary>
			public bool IsVisible;
			public double X;
			public double Y;
			public double Size;
			internal void Apply() { Owner.PositionBadgeOverlay(IsVisible, X, Y, Size); }
		}

		/// <summary>
		/// ApplyQuantityToChart uses this as the filter for Chart Trader's text boxes.
		/// </summary>
		private sealed class IntegerInputValidator
		{
			public FuseTrader_Pro Owner;
			/// <summary>A text box other than the panel's own that holds a whole number.</summary>
			internal bool IsValidIntegerInput(TextBox box)
			{
				int value;
				// int.TryParse accepts any whole number, including 0 and negatives, and rejects
				// "", "1.5" and "abc". The panel's own quantityBox is excluded by reference.
				return box != Owner.quantityBox && int.TryParse(box.Text, out value);
			}
		}

		/// <summary>
		/// Fixed English texts of the news guard messages. The trailing and leading spaces in
		/// BlockTitle and DashSep and the brackets in HoursMarker and HrsBang are part of the text;
		/// HHmm is a time format pattern.
		/// </summary>
		private static class NewsGuardCommon
		{
			public const string TitleText = "News Guard";
			public const string BlockTitle = "News in ";
			public const string HoursMarker = "min (";
			public const string HrsBang = ")!";
			public const string EventsDetected = "High-impact events detected";
			public const string DayHeader = "Today";
			public const string HHmm = "HH:mm";
			public const string DashSep = " - ";
			public const string OkLabel = "OK";
		}

		/// <summary>Keeps a log of hard-lock changes, one line each, in NinjaTrader's user folder.</summary>
		private static class HardLockPersistLogStore
		{
			/// <summary>
			/// Static, so every instance of the indicator in this process shares one lock and no
			/// two appends run at once.
			/// </summary>
			private static readonly object writeLock = new object();

			/// <summary>
			/// Each call writes one line: the local time as yyyy-MM-dd HH:mm:ss, then the key and
			/// the entry, joined by " | ". AppendAllText creates the file when needed; IO
			/// exceptions are not caught here and reach the caller.
			/// </summary>
			internal static void AppendLine(string key, string entry)
			{
				lock (writeLock)
					System.IO.File.AppendAllText(System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "fuse_hardlock.log"),
						DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + key + " | " + entry + Environment.NewLine);
			}
		}

		private sealed partial class ClipboardCopier
		{
			/// <summary>
			/// CopyToClipboard reads only Text.
			/// </summary>
			public SolidColorBrush Brush;
			public SolidColorBrush HoverBrush;
			public SolidColorBrush DefaultBrush;
			public string Text;
			public TextBox Input;
			public Button Button;
			public TextBlock Label;

			internal void CopyToClipboard(object sender, RoutedEventArgs e)
			{
				// A null Text copies an empty string. A clipboard failure, such as the clipboard
				// being held by another process, is swallowed.
				try { Clipboard.SetText(Text ?? string.Empty); } catch { }
			}
		}

		#endregion
	}
}

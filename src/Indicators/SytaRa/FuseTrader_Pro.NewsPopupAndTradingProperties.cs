/*
 * Fills the news side panel with today's events and shows a pop-up warning about upcoming news,
 * then exposes panel, order-label, trailing and risk settings to the property grid.
 * RebuildNewsList takes today's events from newsEvents and sorts them by time. It greys out past
 * events, highlights the next upcoming one, stores the result in NewsRowCount and pendingNews, and
 * then raises OnHoverClosed. ShowNewsPopup builds a borderless topmost window that lists the
 * events it is given, centers it over the chart's window when it can find one, and keeps it in
 * openWindows until it closes. Every property reads and writes a backing member; only
 * DcaProtectionEnabled adds logic, refusing a change while a realtime position on this instrument
 * is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Core.FloatingPoint;
using System.Windows.Threading;
namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
	public partial class FuseTrader_Pro : Indicator
	{
		/// <summary>
		/// Rebuilds the panel from scratch on each call, so repeated calls never stack duplicate
		/// rows. The date filter compares against Globals.Now, so calling it again after midnight
		/// drops the previous day's rows.
		/// </summary>
		private void RebuildNewsList()
		{
			// If the panel does not exist yet, this returns without touching NewsRowCount or
			// pendingNews, so both keep their previous values.
			if (NewsListPanel == null) return;
			// Clearing happens before the RedNewsListEnabled check, so turning the list off leaves
			// the panel empty instead of showing stale rows.
			NewsListPanel.Children.Clear();

			List<FTPNewsEventItem> filtered = null;
			if (RedNewsListEnabled)
			{
				// A null newsEvents counts as empty, so filtered becomes an empty list instead of
				// throwing. OrderBy is a stable sort, so two events at the same minute keep their
				// order from newsEvents.
				filtered = (newsEvents ?? new List<FTPNewsEventItem>())
					.Where(x => x.Time.Date == NinjaTrader.Core.Globals.Now.Date)
					.OrderBy(x => x.Time)
					.ToList();
			}
			// NewsRowCount holds the number of rows built. It is 0 when the list is disabled or
			// today has no events.
			NewsRowCount = (filtered != null) ? filtered.Count : 0;
			// After this line pendingNews is never null; an empty list replaces null when the list
			// is disabled.
			pendingNews = filtered ?? new List<FTPNewsEventItem>();

			if (filtered != null && filtered.Count > 0)
			{
				var monoFamily = GetPanelFontFamily();
				DateTime now = NinjaTrader.Core.Globals.Now;
				// The active row is the first event strictly after now, which is the next upcoming
				// event. If every event today has passed, active is null and no row is
				// highlighted. Example: with events at 08:30, 10:00 and 14:00 and now at 10:00,
				// both 08:30 and 10:00 are past and 14:00 is active.
				FTPNewsEventItem active = filtered.FirstOrDefault(x => x.Time > now);
				// One translucent red brush with alpha 60 is built once per rebuild and used as
				// the highlight behind the active row.
				var activeBg = new SolidColorBrush(Color.FromArgb(60, 255, 80, 80));

				foreach (var item in filtered)
				{
					// Past uses <= while active uses a strict >, so an event timed exactly at now
					// counts as past and can never also be the active one.
					bool isPast = item.Time <= now;
					bool isActive = (item == active);

					// Past rows use a mid grey, the active row uses white, and later rows use a
					// light grey; the font weight below is bold only for the active row.
					Brush fg = isPast ? new SolidColorBrush(Color.FromRgb(0x78, 0x78, 0x78))
						: isActive ? Brushes.White
						: new SolidColorBrush(Color.FromRgb(0xD7, 0xD7, 0xDC));
					FontWeight wt = (isActive) ? FontWeights.Bold : FontWeights.Normal;

					string headline = item.Headline ?? "";
					// Headlines longer than 34 characters are cut to 33 characters plus an
					// ellipsis, keeping the total at 34. For example, a 50-character headline
					// shows its first 33 characters and then the ellipsis. TextTrimming on the
					// event column can still shorten it further if the star column is narrower.
					if (headline.Length > 34) headline = headline.Substring(0, 33) + "\u2026";

					// The fixed 40- and 34-pixel columns keep time and country aligned from row to
					// row, and the headline takes whatever width is left.
					var grid = new Grid { Margin = new Thickness(2, 1, 2, 1) };
					grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
					grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
					grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

					var tTime = new TextBlock { Text = item.Time.ToString("HH:mm"), FontFamily = monoFamily, FontSize = 11, Foreground = fg, FontWeight = wt };
					var tCcy = new TextBlock { Text = item.Country ?? "", FontFamily = monoFamily, FontSize = 11, Foreground = fg, FontWeight = wt };
					var tEvt = new TextBlock { Text = headline, FontFamily = monoFamily, FontSize = 11, Foreground = fg, FontWeight = wt, TextTrimming = TextTrimming.CharacterEllipsis };

					// Past rows are both italic and drawn at 55% opacity, on top of their grey
					// foreground.
					if (isPast) { tTime.FontStyle = FontStyles.Italic; tCcy.FontStyle = FontStyles.Italic; tEvt.FontStyle = FontStyles.Italic; tTime.Opacity = 0.55; tCcy.Opacity = 0.55; tEvt.Opacity = 0.55; }

					Grid.SetColumn(tTime, 0); grid.Children.Add(tTime);
					Grid.SetColumn(tCcy, 1); grid.Children.Add(tCcy);
					Grid.SetColumn(tEvt, 2); grid.Children.Add(tEvt);

					// Only the active row is wrapped in a rounded Border, which carries the
					// highlight background; all other rows go into the panel as bare grids.
					if (isActive)
					{
						var border = new Border { Child = grid, Background = activeBg, CornerRadius = new CornerRadius(3) };
						NewsListPanel.Children.Add(border);
					}
					else
					{
						NewsListPanel.Children.Add(grid);
					}
				}
			}

			// OnHoverClosed is raised after every rebuild once the panel exists, even when no rows
			// were built. Any exception from a handler is swallowed, so it cannot escape this
			// method.
			try { OnHoverClosed?.Invoke(); } catch {}
		}

		/// <summary>
		/// Builds and shows a non-modal pop-up and returns nothing. Every exception inside is
		/// swallowed, so a failure just means no pop-up appears; a null events list throws at
		/// events.Count and is swallowed in the same way.
		/// </summary>
		private void ShowNewsPopup(List<FTPNewsEventItem> events, int minutesLeft)
		{
			try
			{
				// Without a ChartControl there is no window to anchor or own the pop-up, so
				// nothing is shown.
				if (ChartControl == null) return;
				// Any minutesLeft other than 1 gives the 72-hour wording. minutesLeft itself is also
				// printed into the title line.
				string windowHint = (minutesLeft == 1) ? "48 Hours" : "72 Hours";
				// WPF only allows AllowsTransparency together with WindowStyle.None. With the
				// transparent background, this lets the rounded black card set the visible shape.
				// SizeToContent.Height grows the window with the number of events but never below
				// MinHeight 300.
				var window = new Window
				{
					Title = NewsGuardCommon.TitleText,
					Width = 450,
					MinHeight = 300,
					SizeToContent = SizeToContent.Height,
					Topmost = true,
					Background = Brushes.Transparent,
					AllowsTransparency = true,
					WindowStyle = WindowStyle.None,
					BorderThickness = new Thickness(0),
					ResizeMode = ResizeMode.NoResize
				};

				// GetWindow walks up from the chart control's parent to its host window. The cast
				// gives null when that host is not a Chart, and the pop-up then falls back to
				// centering on the screen.
				var chartWindow = Window.GetWindow(ChartControl.Parent) as NinjaTrader.Gui.Chart.Chart;
				if (chartWindow != null)
				{
					// With an Owner set, the pop-up stays in front of that chart window and is
					// minimized along with it, and CenterOwner places it over that chart.
					window.Owner = chartWindow;
					window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
				}
				else
				{
					window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
				}

				var card = new Border
				{
					Background = Brushes.Black,
					CornerRadius = new CornerRadius(15)
				};
				var stack = new StackPanel
				{
					Margin = new Thickness(25, 30, 25, 30),
					VerticalAlignment = VerticalAlignment.Center
				};

				// The title concatenates the block-title constant, the raw minutesLeft number, the
				// hours marker and the hour hint. For example, minutesLeft 1 puts both 1 and "48
				// Hours" into this one line.
				stack.Children.Add(new TextBlock
				{
					Text = NewsGuardCommon.BlockTitle + minutesLeft + " " + NewsGuardCommon.HoursMarker + windowHint + NewsGuardCommon.HrsBang,
					Foreground = Brushes.Red,
					FontSize = 20,
					FontWeight = FontWeights.Bold,
					TextAlignment = TextAlignment.Center,
					Margin = new Thickness(0,0,0,14)
				});

				stack.Children.Add(new TextBlock
				{
					Text = NewsGuardCommon.EventsDetected,
					Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x96, 0x3C)),
					FontSize = 15,
					FontWeight = FontWeights.Bold,
					TextAlignment = TextAlignment.Center,
					Margin = new Thickness(0,0,0,20)
				});

				stack.Children.Add(new TextBlock
				{
					Text = NewsGuardCommon.DayHeader,
					Foreground = Brushes.Gray,
					FontSize = 13,
					TextAlignment = TextAlignment.Center,
					Margin = new Thickness(0,0,0,6)
				});

				// Adds one centered, wrapping line per event, with the time formatted by the
				// shared HHmm format. The last line gets a 28-pixel bottom margin to separate the
				// list from the OK button, and the others get 6. An empty events list adds no
				// lines at all.
				for (int i = 0; i < events.Count; i++)
				{
					bool isLast = i == events.Count - 1;
					stack.Children.Add(new TextBlock
					{
						Text = events[i].Time.ToString(NewsGuardCommon.HHmm) + NewsGuardCommon.DashSep + events[i].Headline,
						Foreground = Brushes.White,
						FontSize = 15,
						TextWrapping = TextWrapping.Wrap,
						TextAlignment = TextAlignment.Center,
						Margin = new Thickness(0,0,0, isLast ? 28 : 6)
					});
				}

				// A custom template replaces the default button chrome so the button has rounded
				// corners. TemplateBinding passes the button's Background to the border, so the
				// DarkRed set below is what shows. The template has no triggers, so hovering or
				// pressing causes no visual change.
				var okTemplate = new ControlTemplate(typeof(Button));
				var okBorder = new FrameworkElementFactory(typeof(Border));
				okBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
				okBorder.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
				var okPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
				okPresenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
				okPresenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
				okBorder.AppendChild(okPresenter);
				okTemplate.VisualTree = okBorder;

				var okBtn = new Button
				{
					Content = NewsGuardCommon.OkLabel,
					Width = 100,
					Height = 35,
					Background = Brushes.DarkRed,
					Foreground = Brushes.White,
					FontWeight = FontWeights.Bold,
					Template = okTemplate,
					Cursor = Cursors.Hand
				};
				// Closing through OK raises Closed, and the handler attached below then removes
				// the window from openWindows.
				okBtn.Click += (s, e) => { window.Close(); };
				stack.Children.Add(okBtn);

				card.Child = stack;
				window.Content = card;
				// The Closed handler is attached before the window is added and shown, so each
				// tracked window leaves openWindows however it is closed.
				window.Closed += (s, e) => openWindows.Remove(window);
				openWindows.Add(window);
				// Show is non-modal, so the method returns at once, and several pop-ups can be
				// open together, each tracked on its own.
				window.Show();
			}
			catch
			{
			}
		}

		/// <summary>
		/// The panel font settings are pass-through properties. The setter stores a null or unknown
		/// font name as given, with no check.
		/// </summary>
		[Display(Name = "Font Name", Order = 1, GroupName = "16. Display · Panel", Description = "Font family used for the panel's buttons and labels. Ignored when 'Panel: Native Font' is ON.")]
		public string BtnFontName
		{
			get { return btnFontName; }
			set { btnFontName = value; }
		}

		/// <summary>
		/// BtnFontSize has no Range attribute, unlike LabelFontSize, so any int, including zero or
		/// a negative value, is stored.
		/// </summary>
		[Display(Name = "Font Size", Order = 2, GroupName = "16. Display · Panel", Description = "Font size (points) for the panel's button captions. Larger values also make the buttons taller.")]
		public int BtnFontSize
		{
			get { return btnFontSize; }
			set { btnFontSize = value; }
		}

		[Display(Name = "Bold", Order = 3, GroupName = "16. Display · Panel", Description = "Bold text on the panel's buttons.")]
		public bool BtnBold
		{
			get { return btnBold; }
			set { btnBold = value; }
		}

		[Display(Name = "Panel: Native Font (Match Toolbar)", Order = 4, GroupName = "16. Display · Panel", Description = "Use NinjaTrader's own UI font instead of the Font Name above, so the panel matches the rest of the platform's chrome.")]
		public bool PanelNativeFont
		{
			get { return panelNativeFont; }
			set { panelNativeFont = value; }
		}

		/// <summary>
		/// BE1 to BE3 and MaxLossTicks only hold values entered in the property grid; their setters
		/// store them without range checks.
		/// </summary>
		[Display(Name = "BE 1", Order = 1, GroupName = "05. Trading · Breakeven", Description = "Tick offset behind the first BE button in the panel (Stop Management row). Clicking it moves the stop to entry + this many ticks — a positive value locks in a small profit, 0 is exact breakeven. BE 1-3, the SL distance and the other Stop Management values are stored separately for Mini and Micro instruments (MINI/MICRO chip in the Settings tab); once set there, the stored value is used instead of this one.")]
		public int BE1
		{
			get { return be1; }
			set { be1 = value; }
		}

		[Display(Name = "BE 2", Order = 2, GroupName = "05. Trading · Breakeven", Description = "Tick offset behind the second BE button (see BE 1).")]
		public int BE2
		{
			get { return be2; }
			set { be2 = value; }
		}

		[Display(Name = "BE 3", Order = 3, GroupName = "05. Trading · Breakeven", Description = "Tick offset behind the third BE button (see BE 1).")]
		public int BE3
		{
			get { return be3; }
			set { be3 = value; }
		}

		[Display(Name = "SL button: distance from entry (ticks)", Order = 4, GroupName = "05. Trading · Breakeven", Description = "Distance for the panel's SL button — places a protective stop this many ticks on the losing side of the entry price (e.g. 200 = the 'SL -200' button). It is a fixed distance from entry, not from the current price. NOT used by Auto Position Size — that takes its stop from the active bracket preset. Stored separately for Mini and Micro instruments, like BE 1-3.")]
		public int MaxLossTicks
		{
			get { return maxLossTicks; }
			set { maxLossTicks = value; }
		}

		/// <summary>
		/// The trailing settings are stored without checks as well; a Candles Back of zero or less
		/// is accepted by the setter.
		/// </summary>
		[Display(Name = "Tick: Trail 1", Order = 1, GroupName = "06. Trading · Trailing", Description = "Trailing distance in ticks behind the first TR button. Once armed, the stop follows price at this fixed distance and never moves backwards. Stored separately for Mini and Micro instruments together with all Stop Management values (MINI/MICRO chip in the Settings tab); once set there, the stored value is used instead of this one.")]
		public int Target1
		{
			get { return target1; }
			set { target1 = value; }
		}

		[Display(Name = "Tick: Trail 2", Order = 2, GroupName = "06. Trading · Trailing", Description = "Trailing distance in ticks behind the second TR button (see Tick: Trail 1). Stored separately for Mini and Micro instruments together with all Stop Management values (MINI/MICRO chip in the Settings tab); once set there, the stored value is used instead of this one.")]
		public int Target2
		{
			get { return target2; }
			set { target2 = value; }
		}

		[Display(Name = "Bar: Candles Back", Order = 3, GroupName = "06. Trading · Trailing", Description = "Bar-based trailing (the panel's 'Bar' button): the stop is placed behind the extreme of the last N closed bars. 1 = the previous bar's low (long) / high (short). Stored separately for Mini and Micro instruments together with all Stop Management values (MINI/MICRO chip in the Settings tab); once set there, the stored value is used instead of this one.")]
		public int SmartCandlesBack
		{
			get { return smartCandlesBack; }
			set { smartCandlesBack = value; }
		}

		[Display(Name = "Bar: Offset (Ticks)", Order = 4, GroupName = "06. Trading · Trailing", Description = "Extra breathing room for bar-based trailing — this many ticks beyond the bar extreme, so the stop is not sitting exactly on the wick. Stored separately for Mini and Micro instruments together with all Stop Management values (MINI/MICRO chip in the Settings tab); once set there, the stored value is used instead of this one.")]
		public int SmartOffsetTicks
		{
			get { return smartOffsetTicks; }
			set { smartOffsetTicks = value; }
		}

		[Display(Name = "Font", Order = 1, GroupName = "17. Display · Order Labels", Description = "Font family for the on-chart order labels (SL/TP handles, Price Labels, drag previews).")]
		public string LabelFontName
		{
			get { return labelFontName; }
			set { labelFontName = value; }
		}

		/// <summary>
		/// The setter does not clamp; the Range attribute is the only thing bounding this value to
		/// 8 through 30.
		/// </summary>
		[Range(8, 30)]
		[Display(Name = "Size (hotkey/drag preview)", Order = 2, GroupName = "17. Display · Order Labels", Description = "Font size of WPF preview overlays (Shift+click hotkey preview, live SL/TP drag preview) — does NOT apply to SL/TP handles or Price Labels, those have their own shared Element Font Size (see 'Shared element style' below).")]
		public int LabelFontSize
		{
			get { return labelFontSize; }
			set { labelFontSize = value; }
		}

		[Display(Name = "Bold", Order = 3, GroupName = "17. Display · Order Labels", Description = "Bold text in the on-chart order labels.")]
		public bool LabelFontBold
		{
			get { return labelFontBold; }
			set { labelFontBold = value; }
		}

		[Range(0, 100)]
		[Display(Name = "Background Opacity (%)", Order = 4, GroupName = "17. Display · Order Labels", Description = "Background transparency of Price Labels. SL/TP handles always stay fully opaque (colors unchanged).")]
		public int LabelBgOpacity
		{
			get { return labelBgOpacity; }
			set { labelBgOpacity = value; }
		}

		/// <summary>
		/// The Range bounds use double literals to match the double type of the property.
		/// </summary>
		[Range(0d, 100d)]
		[Display(Name = "Offset From Right (%)", Order = 5, GroupName = "17. Display · Order Labels", Description = "How far the Price Labels sit from the right edge of the chart, as a percentage of panel width. 0 = hard against the price axis; larger values push them left, into the chart. Can also be nudged live from the panel (Display section).")]
		public double LabelOffsetRightPct
		{
			get { return labelOffsetRightPct; }
			set { labelOffsetRightPct = value; }
		}

		[Range(-100, 100)]
		[Display(Name = "Vertical Offset (px)", Order = 6, GroupName = "17. Display · Order Labels", Description = "Fine-tune ON TOP OF the vertical centering on the order's price line — the Price Label box is always first centered exactly on GetYByValue(orderPrice), this just shifts it (positive = down, negative = up). Default 0 = exactly on the line, same as native labels ('1 Sell LMT' etc.).")]
		public int LabelVerticalOffset
		{
			get { return labelVerticalOffset; }
			set { labelVerticalOffset = value; }
		}

		/// <summary>
		/// This property is backed by PriceLabelPrefix, not by a lower-case field like the other
		/// properties here.
		/// </summary>
		[Display(Name = "Prefix Style (PT:/SL:)", Order = 9, GroupName = "17. Display · Order Labels", Description = "None = amount only (previous behavior). Short = 'PT: +86.00 $' / 'SL: -52.00 $'. Long = 'Profit Target: +86.00 $' / 'Stop Loss: -52.00 $'. Applies only to recognized PT/SL roles, not to generic/entry orders.")]
		public FTPPriceLabelPrefixStyle PriceLabelPrefixStyle
		{
			get { return PriceLabelPrefix; }
			set { PriceLabelPrefix = value; }
		}

		[Display(Name = "Show: Price", Order = 10, GroupName = "17. Display · Order Labels", Description = "Absolute order price, e.g. '29862.75'.")]
		public bool PriceLabelShowPrice
		{
			get { return priceLabelShowPrice; }
			set { priceLabelShowPrice = value; }
		}

		[Display(Name = "Show: Currency ($)", Order = 11, GroupName = "17. Display · Order Labels", Description = "Distance from the position's average price in $, e.g. '-50.00 $'.")]
		public bool PriceLabelShowCurrency
		{
			get { return priceLabelShowCurrency; }
			set { priceLabelShowCurrency = value; }
		}

		[Display(Name = "Show: Ticks", Order = 12, GroupName = "17. Display · Order Labels", Description = "Distance in ticks, e.g. '-20 t'.")]
		public bool PriceLabelShowTicks
		{
			get { return priceLabelShowTicks; }
			set { priceLabelShowTicks = value; }
		}

		[Display(Name = "Show: Points", Order = 13, GroupName = "17. Display · Order Labels", Description = "Distance in price points, e.g. '-5.00 pt'.")]
		public bool PriceLabelShowPoints
		{
			get { return priceLabelShowPoints; }
			set { priceLabelShowPoints = value; }
		}

		[Display(Name = "Show: Qty", Order = 14, GroupName = "17. Display · Order Labels", Description = "Order size, e.g. '1 ct'.")]
		public bool PriceLabelShowQty
		{
			get { return priceLabelShowQty; }
			set { priceLabelShowQty = value; }
		}

		[Display(Name = "Inherit native badge color", Order = 0, GroupName = "18. Display · Colors", Description = "On = label takes its color from the native NT order badge (Chart Trader Properties). Off = label uses the Profit Target (PT) / Stop Loss (SL) colors below, independent of order type.")]
		public bool InheritNativeBadgeColor
		{
			get { return inheritNativeBadgeColor; }
			set { inheritNativeBadgeColor = value; }
		}

		/// <summary>
		/// XmlIgnore keeps this property out of XML serialization of the indicator. Reads and
		/// writes go straight to PriceLabelText.
		/// </summary>
		[Display(Name = "License Key", Order = 1, GroupName = "00. License", Description = "Easiest: paste the license key (paid or trial) into the panel — Settings tab → About & License → Activate. Or paste it here. Get your Machine ID from the 'Copy Machine ID' button in the same panel section and send it to the vendor to receive your key. Trading (placing/adding trades) is disabled while this is missing/invalid/expired — the rest of the panel still works.")]
		[XmlIgnore]
		public string LicenseKey
		{
			get { return PriceLabelText; }
			set { PriceLabelText = value; }
		}

		[Display(Name = "DCA protection (block adding into a loss)", Order = 1, GroupName = "03. Trading · Locks and Risk Protection", Description = "Blocks ONLY adding to the position in the same direction while the position is in a loss (uPnL < 0). Does not affect Reduce/Close/Reverse/Flatten.")]
		public bool DcaProtectionEnabled
		{
			get { return dcaProtectionEnabled; }
			set
			{
				// Assigning the current value returns early, so re-applying unchanged settings
				// never runs the position check or prints the message.
				if (value == dcaProtectionEnabled) return;
				// The open-position check runs only in the Realtime state; in every other state
				// the value changes freely.
				if (State == State.Realtime)
				{
					Account account = FindAccount();
					// Only the first position on the account that matches IsSameInstrumentPosition
					// is checked. A null account or a null Positions collection gives null here,
					// and the change goes through.
					Position position = account?.Positions?.FirstOrDefault(IsSameInstrumentPosition);
					if (position != null && position.MarketPosition != MarketPosition.Flat)
					{
						// A change while a non-flat position exists is refused: the message is
						// printed and the field keeps its old value.
						PrintMessage(Localization.UiStrings.uQ());
						return;
					}
				}
				dcaProtectionEnabled = value;
			}
		}

		/// <summary>
		/// The setter does no conversion or clamping; the Range attribute is the only bound, and
		/// the value is kept as a positive amount.
		/// </summary>
		[Range(0, 100000)]
		[Display(Name = "Max daily loss (USD)", Order = 2, GroupName = "03. Trading · Locks and Risk Protection", Description = "Positive loss amount. Once daily P/L (realized + unrealized for the WHOLE account) drops to -MaxDailyLossUsd or worse, cancels working orders, flattens the position and locks trading until end of day (no UI unlock button, resets only on a new day). Only sets the STARTING value the very first time ever this runs on a machine — after that, use the −/+ stepper next to 'Max daily loss' in the panel's Locks section instead, which is shared live across every chart/account (editing it here has no effect once a shared value already exists).")]
		public double MaxDailyLossUsd
		{
			get { return maxDailyLossUsd; }
			set { maxDailyLossUsd = value; }
		}

		[Display(Name = "Max daily loss protection enabled", Order = 3, GroupName = "03. Trading · Locks and Risk Protection", Description = "Turning this off means the protection (flatten + lock until end of day at -MaxDailyLossUsd) will not trigger. The configured MaxDailyLossUsd amount is not cleared by this.")]
		public bool MaxDailyLossEnabled
		{
			get { return maxDailyLossEnabled; }
			set { maxDailyLossEnabled = value; }
		}

		/// <summary>
		/// This range includes 0, whereas MaxDcaAddsPerTrade below starts at 1, so that one has no
		/// zero setting.
		/// </summary>
		[Range(0, 1000)]
		[Display(Name = "Max position contracts (0 = disabled)", Order = 4, GroupName = "03. Trading · Locks and Risk Protection", Description = "Hard cap on the absolute size of the open position. An order that would push |position| past this value is not sent (Block) — reduce/close/opposite direction that don't increase size go through. 0 = guard disabled.")]
		public int MaxPositionContracts
		{
			get { return maxPositionContracts; }
			set { maxPositionContracts = value; }
		}

		/// <summary>
		/// The setter stores the count unchecked; the Range attribute alone keeps it from 1 to
		/// 1000.
		/// </summary>
		[Range(1, 1000)]
		[Display(Name = "Max adds into a loss per trade", Order = 5, GroupName = "03. Trading · Locks and Risk Protection", Description = "Applies only when 'DCA protection' (Order 1) is OFF — how many times the user may add to a losing position on one trade before it starts blocking the same way as a full DCA lock. The counter resets to 0 on returning to Flat.")]
		public int MaxDcaAddsPerTrade
		{
			get { return maxDcaAddsPerTrade; }
			set { maxDcaAddsPerTrade = value; }
		}

		[Display(Name = "Trade loss limit enabled", Order = 6, GroupName = "03. Trading · Locks and Risk Protection", Description = "Independent of DCA protection — when enabled, watches the unrealized P/L of the current position and, on hitting -TradePerLossLimitUsd, flattens ONLY this position (not the whole account, other locks are left alone).")]
		public bool TradePerLossLimitEnabled
		{
			get { return tradePerLossLimitEnabled; }
			set { tradePerLossLimitEnabled = value; }
		}

		/// <summary>
		/// Stored as a positive amount like MaxDailyLossUsd, and bounded only by the Range
		/// attribute.
		/// </summary>
		[Range(0, 1000000)]
		[Display(Name = "Trade loss limit (USD)", Order = 7, GroupName = "03. Trading · Locks and Risk Protection", Description = "Positive loss amount. Once the unrealized P/L of the current position drops to -TradePerLossLimitUsd or worse, ONLY this position is flattened. Requires TradePerLossLimitEnabled.")]
		public double TradePerLossLimitUsd
		{
			get { return tradePerLossLimitUsd; }
			set { tradePerLossLimitUsd = value; }
		}
	}
}

/*
 * Builds the indicator's WPF licensing and alert windows entirely in code, with no XAML. Several
 * entry points hand their work to the chart's dispatcher, and the UI-thread methods then assemble
 * NTWindow or plain Window instances from stack panels, text blocks and buttons whose events go to
 * small handler objects. The alert popup is built once by BuildAlertWindow, which stores it in
 * ToolWindow along with its card list in ToolPanel and its header counter in ToolTitle.
 * AddAlertCard then fills it and PositionAlertWindow places it. The license manager is kept in
 * sharedWindow so a repeated request only reactivates it, and ConfirmActivationCode runs a modal
 * yes/no prompt.
 */
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

using Fuse = global::Localization.UiStrings;

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
    public partial class FuseTrader_Pro : Indicator
    {
        // ---------------------------------------------------------------------
        // PREMIUM BUTTON TEMPLATE
        // ---------------------------------------------------------------------

        private static ControlTemplate MakePillButtonTemplate(Color accent)
        {
            // Returns a new template on every call, so each button gets its own border brush in
            // the requested accent colour.
            ControlTemplate template = new ControlTemplate(typeof(Button));

            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            // A TemplateBinding to the button's own Background lets each caller choose the fill
            // while the template supplies the shape and the accent outline.
            border.SetValue(Border.BackgroundProperty,
                new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(accent));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1.5));

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);

            template.VisualTree = border;

            // Hover dims the button to 0.82 opacity and pressing dims it to 0.6; the press trigger
            // is added after the hover trigger, so when both are true the later one wins and a
            // pressed button shows 0.6.
            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.82));

            Trigger press = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            press.Setters.Add(new Setter(UIElement.OpacityProperty, 0.6));

            template.Triggers.Add(hover);
            template.Triggers.Add(press);

            return template;
        }

        // One bullet line: bold-coloured label + optional regular text.
        // ~1.35 line height (16 px at 11.5 px).
        private static TextBlock MakeWelcomeBullet(FontFamily font, string label, string text,
            Brush labelBrush, Brush textBrush)
        {
            // BlockLineHeight makes every wrapped line exactly 16 px tall regardless of font
            // metrics, which keeps rows built by this helper evenly spaced.
            TextBlock tb = new TextBlock
            {
                FontFamily = font,
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Foreground = textBrush,
                LineHeight = 16,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight
            };
            tb.Inlines.Add(new System.Windows.Documents.Run(label) { Foreground = labelBrush });
            // With a null text only the coloured label run is shown; otherwise the text follows
            // the label after the localised dash, e.g. label "Mode" and text "Trial" render as
            // "Mode" + dash + "Trial".
            if (text != null)
                tb.Inlines.Add(new System.Windows.Documents.Run(Fuse.Dash() + text));
            return tb;
        }

        // Shows the welcome popup once per app session, if the trial store hasn't marked it yet.
        private void TryShowWelcomePopup()
        {
            try
            {
                // The flag is tested and set under initLock so that two threads cannot both pass
                // this point and open two popups at once.
                lock (initLock)
                {
                    if (isInitialized) return;  // a popup is already opening right now
                    isInitialized = true;
                }

                if (!ShouldOfferTrial())
                {
                    // The flag is cleared when no trial is offered, so a later call can try again.
                    lock (initLock) { isInitialized = false; }
                    return;
                }

                // The welcome flag is written before any UI exists, so a failure later in this
                // method still counts as shown and the popup is not offered again.
                var store = new FTPTrialStore(null);
                if (store.WelcomeShown()) return;  // already shown once, ever

                // Once shown, never again. Mark it before the window opens.
                store.MarkWelcome();

                // The popup needs a chart to anchor to; without one it is skipped.
                ChartControl chart = this.ChartControl;
                if (chart == null) return;

                // The work is queued at Background priority on the chart's dispatcher, so it runs
                // on the UI thread after pending layout and input work.
                chart.Dispatcher.BeginInvoke(new Action(StartRefreshTimer),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                // Any failure is printed to the output rather than rethrown, so indicator startup
                // continues.
                Print(Fuse.FtpWelcomePopupFailed() + ex.Message);
            }
        }

        /// <summary>
        /// Runs SafeRefreshAccounts asynchronously on the chart's UI thread, or calls
        /// ShowLicenseWindow directly when no chart is attached; exceptions are swallowed.
        /// </summary>
        private void RebuildVisibleTradePanels()
        {
            try
            {
                if (ChartControl == null) { ShowLicenseWindow(); return; }
                ChartControl.Dispatcher.InvokeAsync(SafeRefreshAccounts);
            }
            catch { }
        }

        /// <summary>
        /// Opens the non-modal license manager window over the chart, or brings the already open
        /// one to the front; its buttons are wired to a ValidationDialogHandler that holds this
        /// indicator, the window and the message block.
        /// </summary>
        private void ShowLicenseMenu()
        {
            ValidationDialogHandler handler = new ValidationDialogHandler();
            handler.Indicator = this;

            if (ChartControl == null || State == State.Terminated) return;

            // Only one license window exists at a time; if activating the stored one throws, the
            // reference is dropped and a fresh window is built below.
            if (sharedWindow != null)
            {
                try { sharedWindow.Activate(); return; }
                catch { sharedWindow = null; }
            }

            FontFamily font = null;
            // A failed font lookup leaves font null, and the text elements then keep their
            // inherited default font.
            try { font = GetPanelFontFamily(); } catch { }
            SolidColorBrush titleBrush = new SolidColorBrush(Color.FromRgb(230, 230, 230));
            SolidColorBrush bodyBrush = new SolidColorBrush(Color.FromRgb(174, 180, 186));
            SolidColorBrush rowBrush = new SolidColorBrush(Color.FromRgb(228, 231, 239));
            SolidColorBrush noteBrush = new SolidColorBrush(Color.FromRgb(195, 198, 215));
            SolidColorBrush activeBrush = new SolidColorBrush(Color.FromRgb(123, 227, 168));
            SolidColorBrush warnBrush = new SolidColorBrush(Color.FromRgb(224, 90, 90));
            Color accent = Color.FromRgb(51, 209, 122);
            // Frozen brushes are immutable, so WPF can share them between the elements below
            // without tracking changes.
            titleBrush.Freeze(); bodyBrush.Freeze(); rowBrush.Freeze();
            noteBrush.Freeze(); activeBrush.Freeze(); warnBrush.Freeze();

            handler.Window = new NTWindow
            {
                Caption = Fuse.LicMgrTitle(),
                Owner = System.Windows.Window.GetWindow(ChartControl.Parent) as NinjaTrader.Gui.Chart.Chart,
                IsModal = false,
                IsMaximizeEnabled = false,
                IsMinimizeEnabled = false,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // The owner is the chart window only when the parent resolves to a Chart; otherwise
            // the window has no owner and is centred on the screen instead.
            if (handler.Window.Owner == null)
                handler.Window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            StackPanel panel = new StackPanel { Margin = new Thickness(16), MaxWidth = 460 };
            panel.Children.Add(new TextBlock
            {
                Text = Fuse.LicMgrTitle(),
                FontFamily = font, FontSize = 17, FontWeight = FontWeights.SemiBold,
                Foreground = titleBrush, Margin = new Thickness(0, 0, 0, 6)
            });
            panel.Children.Add(new TextBlock
            {
                Text = Fuse.LicenseHostExplanation(),
                FontFamily = font, FontSize = 13, Foreground = bodyBrush,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12)
            });

            StackPanel rows = new StackPanel { Orientation = Orientation.Vertical };
            // Each localised row string carries its label before the first '|' and its text after
            // it; MakeWelcomeBullet renders the two parts in different brushes.
            foreach (string rowData in new[]
                {
                    Fuse.LicModeRow(),
                    Fuse.LicTrialRow(),
                    Fuse.LicOrderRow(),
                    Fuse.LicIdRow(),
                    Fuse.LicHostRow()
                })
            {
                int split = rowData.IndexOf('|');
                rows.Children.Add(MakeWelcomeBullet(font, rowData.Substring(0, split), rowData.Substring(split + 1), rowBrush, noteBrush));
            }
            // A faint tint of the accent (alpha 18 of 255) with a 3 px accent bar on the left sets
            // the rows apart as one block.
            panel.Children.Add(new Border
            {
                Child = rows,
                Background = new SolidColorBrush(Color.FromArgb(18, accent.R, accent.G, accent.B)),
                BorderBrush = new SolidColorBrush(accent),
                BorderThickness = new Thickness(3, 0, 0, 0),
                Padding = new Thickness(9, 7, 9, 7),
                Margin = new Thickness(0, 0, 0, 12)
            });

            panel.Children.Add(new TextBlock
            {
                Text = Fuse.FtpActionRequired(),
                FontFamily = font, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(224, 180, 92)),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
            });
            // The message block starts collapsed and takes no space; the handler is given a
            // reference so it can fill and reveal it later.
            handler.MessageBlock = new TextBlock
            {
                FontFamily = font, FontSize = 12, Foreground = warnBrush,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
                Visibility = Visibility.Collapsed
            };
            panel.Children.Add(handler.MessageBlock);

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 0, 10)
            };
            // The view button uses the pill template; its background is the accent at alpha 36, so
            // the fill stays translucent over the window.
            Button view = new Button
            {
                Content = Fuse.LicView(),
                FontFamily = font, FontSize = 12.5, Height = 30, MinWidth = 170,
                Template = MakePillButtonTemplate(accent),
                FocusVisualStyle = null,
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = new SolidColorBrush(Color.FromArgb(36, accent.R, accent.G, accent.B)),
                Foreground = activeBrush,
                Margin = new Thickness(0, 0, 8, 0)
            };
            view.Click += handler.OnRetryClick;
            buttons.Children.Add(view);

            // The apply button is added only when a RefreshAction is set and no trial is active;
            // otherwise the row has just the view and close buttons.
            if (RefreshAction != null && !IsTrialActive)
            {
                Button apply = new Button
                {
                    Content = Fuse.LicApplyRefresh(),
                    FontFamily = font, MinWidth = 140, Height = 30,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                apply.Click += handler.OnOkClick;
                buttons.Children.Add(apply);
            }

            Button close = new Button { Content = Fuse.LicClose(), FontFamily = font, MinWidth = 100, Height = 30 };
            close.Click += handler.OnDismissClick;
            buttons.Children.Add(close);
            panel.Children.Add(buttons);

            panel.Children.Add(new TextBlock
            {
                Text = Fuse.FtpToActivate(),
                FontFamily = font, FontSize = 11, Foreground = bodyBrush, TextWrapping = TextWrapping.Wrap
            });

            handler.Window.Content = panel;
            handler.Window.Closed += handler.OnWindowClosed;
            // The window is stored before Show so that a call arriving while it is opening finds
            // and reactivates it rather than building a second one.
            sharedWindow = handler.Window;
            handler.Window.Show();
            // Activation failures are ignored because the window is already shown by this point.
            try { handler.Window.Activate(); } catch { }
        }

        /// <summary>
        /// Queues ShowTrialExpiryWindow on the chart's UI thread; with no chart it does nothing,
        /// and exceptions are swallowed.
        /// </summary>
        private void ShowLicenseStatus()
        {
            try
            {
                if (ChartControl == null) return;
                ChartControl.Dispatcher.InvokeAsync(ShowTrialExpiryWindow);
            }
            catch { }
        }

        /// <summary>
        /// Packs the alert data into an AlertContext and runs its Run method asynchronously on the
        /// chart's dispatcher, so callers need not be on the UI thread.
        /// </summary>
        private void ShowAlertPopup(int alertType, string title, string body, Account account)
        {
            AlertContext context = new AlertContext();
            context.Indicator = this;
            context.AlertType = alertType;
            context.Title = title;
            context.Body = body;
            try
            {
                if (ChartControl == null) return;
                // The detail line joins instrument, account and clock time with the localised
                // dash, e.g. instrument name, dash, account name, dash, time; a null account shows
                // the NA text instead of its name.
                context.Detail = Instrument.FullName + Fuse.Dash()
                    + (account != null ? account.Name : Fuse.NA()) + Fuse.Dash()
                    + Globals.Now.ToString(Fuse.FmtHmmss());
                ChartControl.Dispatcher.InvokeAsync(context.Run);
            }
            catch (Exception ex)
            {
                // Errors are printed to the output and the alert is dropped; without a chart the
                // method returns before dispatching and nothing is shown.
                Print(Fuse.FtpTrialAlertFailed() + ex.Message);
            }
        }

        // Adds an alert card to the popup, building and showing the popup when needed.
        private void AddAlertCard(int alertType, string title, string body, string timestamp)
        {
            // Alert type 1 and type 0 each get their own accent colour, and every other value
            // falls to the default colour; the accent is used for the card's left bar and its
            // title text.
            Color accent;
            switch (alertType)
            {
                case 1:  accent = Color.FromRgb(240, 160, 60); break;
                case 0:  accent = Color.FromRgb(224, 90, 90); break;
                default: accent = Color.FromRgb(90, 150, 230); break;
            }

            var accentBrush = new SolidColorBrush(accent);
            accentBrush.Freeze();

            FontFamily font = null;
            try { font = GetPanelFontFamily(); } catch { }

            // The popup is built lazily on the first card and then reused for the following ones.
            if (ToolWindow == null)
            {
                BuildAlertWindow(font);
            }

            // BuildAlertWindow returns without setting ToolWindow when no chart window is
            // found, so this second check is needed.
            if (ToolWindow == null) return;

            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(18, 18, 20)),
                CornerRadius = new CornerRadius(8),
                BorderBrush = accentBrush,
                BorderThickness = new Thickness(3, 0, 0, 0),
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(12, 9, 12, 9)
            };

            var inner = new StackPanel();

            var titleBox = new TextBlock
            {
                Text = title,
                Foreground = accentBrush,
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 5)
            };

            var bodyBox = new TextBlock
            {
                Text = body,
                Foreground = Brushes.White,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            };

            var timeBox = new TextBlock
            {
                Text = timestamp,
                Foreground = Brushes.Gray,
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            if (font != null)
            {
                titleBox.FontFamily = font;
                bodyBox.FontFamily = font;
                timeBox.FontFamily = font;
            }

            inner.Children.Add(titleBox);
            inner.Children.Add(bodyBox);
            inner.Children.Add(timeBox);
            card.Child = inner;

            // Inserting at index 0 puts the newest card on top.
            ToolPanel.Children.Insert(0, card);

            // Newest first: trim the oldest (bottom) beyond four so the window height stays bounded.
            while (ToolPanel.Children.Count > 4)
                ToolPanel.Children.RemoveAt(ToolPanel.Children.Count - 1);

            // With one card the header shows the no-alerts text; with more it shows the count
            // followed by the missed text, e.g. three cards give "3" plus that text.
            if (ToolTitle != null)
            {
                ToolTitle.Text = ToolPanel.Children.Count > 1
                    ? ToolPanel.Children.Count + Fuse.FtpMissed() : Fuse.FtpNoAlerts();
            }

            // Show comes before positioning so that ActualWidth and ActualHeight are measured when
            // PositionAlertWindow reads them. ShowActivated false keeps keyboard focus on
            // the chart.
            if (!ToolWindow.IsVisible)
            {
                // A window that is already visible is not moved again, so a window the user has
                // dragged keeps its place when new cards arrive.
                ToolWindow.ShowActivated = false;
                ToolWindow.Show();
                PositionAlertWindow();
            }
        }

        // Build the alert popup once. Created on first alert and then reused.
        private void BuildAlertWindow(FontFamily font)
        {
            // All the popup's mouse and window events go to this handler, which also holds the
            // indicator, the window and the close label.
            AlertWindowHandler handler = new AlertWindowHandler();
            handler.Indicator = this;
            // WPF allows AllowsTransparency only together with WindowStyle.None; with the
            // transparent background, the rounded black border below forms the window's visible
            // shape.
            handler.Window = new System.Windows.Window
            {
                Title = Fuse.FtpWelcomeTitle(),
                Width = 420,
                SizeToContent = SizeToContent.Height,
                Topmost = false,
                ShowActivated = false,
                ShowInTaskbar = false,
                Background = Brushes.Transparent,
                AllowsTransparency = true,
                WindowStyle = WindowStyle.None,
                BorderThickness = new Thickness(0),
                ResizeMode = ResizeMode.NoResize
            };

            NinjaTrader.Gui.Chart.Chart chartWinForOwner =
                System.Windows.Window.GetWindow(ChartControl.Parent)
                as NinjaTrader.Gui.Chart.Chart;

            // Without a chart window as owner the method returns before assigning ToolWindow,
            // ToolTitle or ToolPanel, and the half-built window is discarded.
            if (chartWinForOwner == null) return;
            handler.Window.Owner = chartWinForOwner;
            // Manual startup location is needed so that the Left and Top values set in
            // PositionAlertWindow are honoured.
            handler.Window.WindowStartupLocation = WindowStartupLocation.Manual;

            var root = new Border
            {
                Background = Brushes.Black,
                CornerRadius = new CornerRadius(15),
                BorderBrush = new SolidColorBrush(Color.FromRgb(60, 60, 66)),
                BorderThickness = new Thickness(1)
            };

            var panel = new StackPanel
            {
                Margin = new Thickness(16, 12, 16, 14)
            };

            var headerGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 8)
            };
            // The header grid has three columns: the fixed label on the left, the alert count in
            // the stretching middle column aligned right, and the close label on the right.
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var sentText = new TextBlock
            {
                Text = Fuse.FtpMissedSent(),
                Foreground = Brushes.Gray,
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // ToolTitle is kept in a field so AddAlertCard can update the count shown in the
            // header.
            ToolTitle = new TextBlock
            {
                Text = Fuse.FtpNoAlerts(),
                Foreground = Brushes.Gray,
                FontSize = 10.5,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };

            handler.Label = new TextBlock
            {
                Text = Fuse.FtpClose(),
                Foreground = Brushes.Gray,
                FontSize = 13,
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            if (font != null)
            {
                sentText.FontFamily = font;
                ToolTitle.FontFamily = font;
            }

            handler.Label.MouseEnter += handler.OnMouseEnterLabel;
            handler.Label.MouseLeave += handler.OnMouseLeaveLabel;
            handler.Label.MouseLeftButtonUp += handler.OnWindowCloseClick;

            Grid.SetColumn(sentText, 0);
            Grid.SetColumn(ToolTitle, 1);
            Grid.SetColumn(handler.Label, 2);

            headerGrid.Children.Add(sentText);
            headerGrid.Children.Add(ToolTitle);
            headerGrid.Children.Add(handler.Label);

            // Pressing the left mouse button anywhere on the header starts the handler's drag
            // logic, because the window has no system title bar.
            headerGrid.MouseLeftButtonDown += handler.OnWindowDrag;

            panel.Children.Add(headerGrid);

            // ToolPanel is kept in a field so that AddAlertCard can insert cards into it and trim
            // them.
            ToolPanel = new StackPanel(); // grows from the top (newest first)

            // Cards scroll once they exceed 420 px in height; horizontal scrolling is disabled so
            // that long text wraps within the 420 px wide window.
            var scrollViewer = new System.Windows.Controls.ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MaxHeight = 420,
                Content = ToolPanel
            };

            panel.Children.Add(scrollViewer);

            // This template is like the pill template but uses a 6 px corner radius and has no
            // accent border or hover and press triggers.
            var buttonTemplate = new System.Windows.Controls.ControlTemplate(
                typeof(System.Windows.Controls.Button));
            var borderFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            borderFactory.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(6));
            borderFactory.SetValue(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(System.Windows.Controls.Control.BackgroundProperty));
            System.Windows.FrameworkElementFactory contentFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            contentFactory.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            contentFactory.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            borderFactory.AppendChild(contentFactory);
            buttonTemplate.VisualTree = borderFactory;

            Button closeButton = new Button
            {
                Content = Fuse.FtpWarmUp(),
                Width = 100,
                Height = 35,
                Background = new SolidColorBrush(Color.FromRgb(60, 60, 66)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                Template = buttonTemplate,
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0)
            };
            if (font != null) closeButton.FontFamily = font;
            closeButton.Click += handler.OnWindowCloseButton;
            panel.Children.Add(closeButton);

            root.Child = panel;
            handler.Window.Content = root;

            // Size changes go to the handler, because the window sizes itself to its content and
            // grows or shrinks as cards are added or removed.
            handler.Window.SizeChanged += handler.OnSizeChanged;
            handler.Window.Closed += handler.OnWindowClosed;

            // ToolWindow is assigned last, so it is set only after the window is complete.
            ToolWindow = handler.Window;
        }

        /// <summary>
        /// Centres the alert window horizontally over the chart, 40 DIPs below the chart's top
        /// edge, then clamps it inside the primary work area.
        /// </summary>
        private void PositionAlertWindow()
        {
            if (ToolWindow == null || ChartControl == null)
                return;

            var source = PresentationSource.FromVisual(ChartControl);
            // Without a presentation source the chart is not connected to a visible window, and
            // the window is left where it is.
            if (source == null || source.CompositionTarget == null)
                return;

            // PointToScreen returns device pixels; TransformFromDevice converts them to the DIPs
            // that Window.Left and Top use, which matters on displays scaled above 100%.
            Point topLeft = source.CompositionTarget.TransformFromDevice.Transform(
                ChartControl.PointToScreen(new Point(0, 0)));

            // Before the first layout ActualWidth is 0, so the declared width of 420 is used.
            double windowWidth = ToolWindow.ActualWidth > 0
                ? ToolWindow.ActualWidth
                : ToolWindow.Width;

            // Center horizontally within ChartControl
            double centeredLeft = topLeft.X + Math.Max(0, (ChartControl.ActualWidth - windowWidth) / 2);

            // Position below toolbar with 40px margin
            double topOffset = topLeft.Y + 40;

            // Clamp to work area
            Rect workArea = SystemParameters.WorkArea;
            // Example: chart at (100, 50) DIPs, 1200 wide, window 420 wide gives left 100 + 390 =
            // 490 and top 90; in a 1920 wide work area the right limit is 1500, so 490 stands.
            double clampedLeft = Math.Max(workArea.Left, Math.Min(centeredLeft, workArea.Right - windowWidth));
            // When the height is not measured yet, at least 120 DIPs are reserved so that the
            // window cannot start partly below the bottom of the work area.
            double clampedTop = Math.Max(workArea.Top, Math.Min(topOffset, workArea.Bottom - Math.Max(ToolWindow.ActualHeight, 120)));

            ToolWindow.Left = clampedLeft;
            ToolWindow.Top = clampedTop;
        }

        /// <summary>
        /// Shows a modal prompt with a heading, body text, an action button and a cancel button,
        /// and returns the handler's IsConfirmed value after the dialog closes; it returns false if
        /// any step throws.
        /// </summary>
        private bool ConfirmActivationCode(string caption, string heading, string body, string actionText)
        {
            try
            {
                CancelFlagHandler handler = new CancelFlagHandler();

                FontFamily font = null;
                try { font = GetPanelFontFamily(); } catch { }

                SolidColorBrush titleBrush = new SolidColorBrush(Color.FromRgb(230, 230, 230));
                SolidColorBrush bodyBrush = new SolidColorBrush(Color.FromRgb(174, 180, 186));
                titleBrush.Freeze();
                bodyBrush.Freeze();

                System.Windows.Window parentWindow = (ChartControl != null ?
                    System.Windows.Window.GetWindow(ChartControl.Parent) : null);

                // With no chart, parentWindow is null and the dialog is centred on the screen
                // rather than over the chart.
                handler.Window = new NTWindow
                {
                    Caption = caption,
                    Owner = parentWindow,
                    IsModal = true,
                    IsMaximizeEnabled = false,
                    IsMinimizeEnabled = false,
                    ResizeMode = ResizeMode.NoResize,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = parentWindow != null ?
                        WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
                };

                StackPanel panel = new StackPanel
                {
                    Margin = new Thickness(16),
                    MinWidth = 340,
                    MaxWidth = 460
                };

                panel.Children.Add(new TextBlock
                {
                    Text = heading,
                    FontFamily = font,
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = titleBrush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 8)
                });
                panel.Children.Add(new TextBlock
                {
                    Text = body,
                    FontFamily = font,
                    FontSize = 13,
                    Foreground = bodyBrush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 14)
                });

                // IsConfirmed is reset to false before the dialog opens, so closing it without a
                // handler setting the flag reads as not confirmed.
                handler.IsConfirmed = false;

                StackPanel buttons = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                };

                Button applyButton = new Button
                {
                    Content = actionText,
                    FontFamily = font,
                    MinWidth = 120,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                // Cancel is both the default and the cancel button, so Enter and Escape both take
                // the cancel path and applying needs an explicit click.
                Button cancelButton = new Button
                {
                    Content = Fuse.Cancel(),
                    FontFamily = font,
                    MinWidth = 90,
                    IsCancel = true,
                    IsDefault = true
                };

                applyButton.Click += handler.OnConfirmClick;
                cancelButton.Click += handler.OnCancelClick;

                buttons.Children.Add(applyButton);
                buttons.Children.Add(cancelButton);
                panel.Children.Add(buttons);

                handler.Window.Content = panel;
                // ShowDialog blocks this call until the window closes, so IsConfirmed is read only
                // after the user has answered.
                handler.Window.ShowDialog();
                return handler.IsConfirmed;
            }
            catch (Exception ex)
            {
                // Failures are printed and treated as a declined prompt.
                Print(Fuse.FtpPromptFailed() + ex.Message);
                return false;
            }
        }
    }
}

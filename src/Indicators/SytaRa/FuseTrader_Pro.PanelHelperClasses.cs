/*
 * Small handler and state classes nested in FuseTrader_Pro that connect the overlay panel's WPF
 * controls to the indicator's logic. Most keep what one event handler or predicate needs in public
 * fields that the caller sets. They then expose instance methods that serve as click, wheel or
 * dropdown handlers, or as filters over accounts and news items. PanelHandlers works on the
 * owner's overlayGrid, on tab selection and on the note input. The stepper, slider and toggle
 * classes clamp or flip a value, pass it on through a callback and refresh their label or visuals,
 * while the range contexts add strips and bands to overlayGrid and record each one in a list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;
using UiStrings = global::Localization.UiStrings;

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
    public partial class FuseTrader_Pro : Indicator
    {
        private sealed partial class PanelHandlers
        {
            /// <summary>
            /// Collapses each visible child whose row lies in firstRow..lastRow inclusive and adds
            /// it to overlayElements. Row 42 and ScalperPanel are always left alone. Children
            /// that are already collapsed are skipped, so they never enter overlayElements here. If
            /// firstRow is greater than lastRow, nothing matches.
            /// </summary>
            internal void HideRowsInRange(int firstRow, int lastRow)
            {
                foreach (UIElement element in Owner.overlayGrid.Children)
                {
                    int row = Grid.GetRow(element);
                    if (row >= firstRow && row <= lastRow && row != 42 && element != ScalperPanel && element.Visibility == Visibility.Visible)
                    {
                        element.Visibility = Visibility.Collapsed;
                        Owner.overlayElements.Add(element);
                    }
                }
            }

            /// <summary>
            /// Each tab handler passes a zero-based index (0, 1 or 2) to OnTabSelected and marks
            /// the event handled, so the mouse press does not bubble up to parent elements.
            /// </summary>
            internal void SelectFirstTab(object sender, MouseButtonEventArgs e)
            {
                OnTabSelected(0);
                e.Handled = true;
            }

            internal void SelectSecondTab(object sender, MouseButtonEventArgs e)
            {
                OnTabSelected(1);
                e.Handled = true;
            }

            internal void SelectThirdTab(object sender, MouseButtonEventArgs e)
            {
                OnTabSelected(2);
                e.Handled = true;
            }

            /// <summary>
            /// Switches to the third tab (index 2), runs the command registered under
            /// UiStrings.NoteCommandKey() if one exists, and then queues focusing of NoteInput. The
            /// focus is queued rather than done inline so that it runs after dispatcher work of
            /// higher priority, such as layout for the tab that was just shown.
            /// </summary>
            internal void SelectAndFocus()
            {
                OnTabSelected(2);
                Action command;
                // A missing key is not an error; the command is simply skipped.
                if (Owner.commandMap.TryGetValue(UiStrings.NoteCommandKey(), out command))
                {
                    command();
                }
                if (Owner.NoteInput != null)
                {
                    // FocusAction is created on the first call and reused afterwards, so every
                    // call posts the same delegate instance.
                    Owner.NoteInput.Dispatcher.BeginInvoke(FocusAction ?? (FocusAction = new Action(FocusNoteInput)), DispatcherPriority.Input);
                }
            }

            /// <summary>
            /// Scrolls NoteInput into view, gives it logical focus and then keyboard focus. Any
            /// exception is swallowed, so a failed focus never breaks the action that asked for it.
            /// </summary>
            internal void FocusNoteInput()
            {
                try
                {
                    Owner.NoteInput.BringIntoView();
                    Owner.NoteInput.Focus();
                    Keyboard.Focus(Owner.NoteInput);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Stepper state whose current value lives in Values[0], an array the caller can keep, so
        /// both sides see the value once ApplyDelta writes it.
        /// </summary>
        private sealed class NumericRowState
        {
            public double[] Values;
            public double MinValue;
            public double MaxValue;
            public TextBlock ValueLabel;
            public string LabelPrefix;
            public Action<double> OnValueChanged;
            public Action<double> OnStep;

            internal void ApplyDelta(double delta)
            {
                // Clamps the result into MinValue..MaxValue. With Min 0 and Max 100, a value of 90
                // with delta 25 gives 100, and a value of 10 with delta -25 gives 0.
                Values[0] = Math.Max(MinValue, Math.Min(MaxValue, Values[0] + delta));
                // The label is refreshed before OnValueChanged runs, so it already shows the
                // clamped value when the callback fires.
                ValueLabel.Text = LabelPrefix + UiStrings.LabelSeparator() + Values[0].ToString(UiStrings.ValueFormat());
                OnValueChanged(Values[0]);
            }

            /// <summary>
            /// The step buttons and the wheel go through OnStep with a fixed step of 25 rather than
            /// calling ApplyDelta directly, so their effect depends on the delegate the caller
            /// supplies.
            /// </summary>
            internal void StepDown(object sender, RoutedEventArgs e)
            {
                OnStep(-25d);
            }

            internal void StepUp(object sender, RoutedEventArgs e)
            {
                OnStep(25d);
            }

            internal void StepOnWheel(object sender, MouseWheelEventArgs e)
            {
                // Any positive wheel delta steps up, while zero or a negative delta steps down.
                // Marking the event handled stops ancestors such as a ScrollViewer from also
                // acting on the wheel.
                OnStep(e.Delta > 0 ? 25d : -25d);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Holds the brush to assign, so the assignment to Context.LockAccentStrip can run later as
        /// a parameterless callback.
        /// </summary>
        private sealed class BackgroundApplier
        {
            public Brush TargetBrush;
            public PanelHandlers Context;

            internal void ApplyBackground()
            {
                Context.LockAccentStrip.Background = TargetBrush;
            }
        }

        private sealed class AccountNameMatcher
        {
            public string AccountName;

            internal bool MatchesAccount(Account account)
            {
                // Uses DisplayName and falls back to Name only when DisplayName is null. The
                // comparison is ordinal and case-sensitive, so an account shown as "A1" does not
                // match "a1".
                return (account.DisplayName ?? account.Name) == AccountName;
            }
        }

        /// <summary>
        /// Captures one quick-size button's quantity and index, so each button gets its own handler
        /// instance.
        /// </summary>
        private sealed class QuickSizeApplier
        {
            public int Quantity;
            public int ButtonIndex;
            public PanelHandlers Context;

            /// <summary>
            /// The quantity box is written only when it exists, but HighlightQuickButton(ButtonIndex)
            /// runs either way.
            /// </summary>
            internal void ApplyQuickSize(object sender, RoutedEventArgs e)
            {
                if (Context.Owner.quantityBox != null)
                {
                    Context.Owner.quantityBox.Text = Quantity.ToString();
                    Context.Owner.ApplyQuantityToChart();
                }
                Context.Owner.HighlightQuickButton(ButtonIndex);
            }
        }

        /// <summary>
        /// Binds one preset button to its index; a click forwards that index to the owner's
        /// SelectPreset.
        /// </summary>
        private sealed class PresetButtonHandler
        {
            public int PresetIndex;
            public PanelHandlers Context;

            internal void SelectPresetOnClick(object sender, RoutedEventArgs e)
            {
                Context.Owner.SelectPreset(PresetIndex);
            }
        }

        /// <summary>
        /// Slider-style stepper for a fractional value that is read through ValueGetter and written
        /// through OnValueChanged. The caller stores the value; this object only clamps it, formats
        /// the label and reapplies position sizing.
        /// </summary>
        private sealed class FormattedSliderBinding
        {
            public double MinValue;
            public double MaxValue;
            public Func<double> ValueGetter;
            public Action<double> OnValueChanged;
            public TextBlock ValueLabel;
            public string LabelPrefix;
            public string ValueFormat;
            public string LabelSuffix;
            public Action<double> OnStep;
            public double StepSize;
            public PanelHandlers Context;

            internal void ApplyDelta(double delta)
            {
                // Starts from the stored value on every call, so changes made elsewhere are
                // honored. With Min 0.5, Max 5, a stored 4.8 and a delta of 0.5, the sum 5.3 is
                // clamped to 5.
                double value = Math.Max(MinValue, Math.Min(MaxValue, ValueGetter() + delta));
                OnValueChanged(value);
                // The label is the prefix, then the value in ValueFormat, then the suffix. With
                // prefix "Risk ", format "0.0" and suffix "%", the value 5 shows as "Risk 5.0%"
                // under a culture that uses a period as decimal separator.
                ValueLabel.Text = string.Concat(LabelPrefix, value.ToString(ValueFormat), LabelSuffix);
                // Position sizing runs only after OnValueChanged has stored the clamped value.
                Context.Owner.ApplyPositionSizing();
            }

            internal void StepDown(object sender, RoutedEventArgs e)
            {
                OnStep(-StepSize);
            }

            internal void StepUp(object sender, RoutedEventArgs e)
            {
                OnStep(StepSize);
            }

            internal void StepOnWheel(object sender, MouseWheelEventArgs e)
            {
                // Each wheel notch moves the value by one StepSize, however large e.Delta is.
                OnStep(e.Delta > 0 ? StepSize : -StepSize);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Integer counterpart of FormattedSliderBinding: it stores the clamped value first and
        /// then sets the label, but the label shows the bare number and sizing is not reapplied.
        /// </summary>
        private sealed class IntSliderBinding
        {
            public int MinValue;
            public int MaxValue;
            public Func<int> ValueGetter;
            public Action<int> OnValueChanged;
            public TextBlock ValueLabel;
            public Action<int> OnStep;
            public int Step;

            internal void ApplyDelta(int delta)
            {
                int value = Math.Max(MinValue, Math.Min(MaxValue, ValueGetter() + delta));
                OnValueChanged(value);
                ValueLabel.Text = value.ToString();
            }

            internal void StepDown(object sender, RoutedEventArgs e)
            {
                OnStep(-Step);
            }

            internal void StepUp(object sender, RoutedEventArgs e)
            {
                OnStep(Step);
            }

            internal void StepOnWheel(object sender, MouseWheelEventArgs e)
            {
                OnStep(e.Delta > 0 ? Step : -Step);
                e.Handled = true;
            }
        }

        /// <summary>
        /// The expand state is read and written through delegates, so the section keeps no copy of
        /// it and follows the caller's flag.
        /// </summary>
        private sealed class CollapsibleSection
        {
            public Func<bool> IsExpanded;
            public UIElement ContentElement;
            public Border HeaderBorder;
            public Brush ExpandedBrush;
            public Action<bool> OnExpandedChanged;
            public TextBlock ArrowIcon;
            public Action OnToggled;

            internal void ApplyState()
            {
                // When expanded, the content is shown and the header is painted with
                // ExpandedBrush. When collapsed, the content is Collapsed, which also frees its
                // layout space, and the header turns transparent.
                bool expanded = IsExpanded();
                ContentElement.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
                HeaderBorder.Background = expanded ? ExpandedBrush : Brushes.Transparent;
            }

            internal void ToggleOnClick(object sender, MouseButtonEventArgs e)
            {
                OnExpandedChanged(!IsExpanded());
                // IsExpanded is read again after the change, so the arrow follows whatever state
                // the setter actually stored: 0 degrees when expanded, -90 when collapsed.
                ArrowIcon.RenderTransform = new RotateTransform(IsExpanded() ? 0 : -90);
                OnToggled();
                e.Handled = true;
            }

            internal void ExpandSection()
            {
                // If the section is already expanded the method returns early, so neither the
                // arrow nor OnToggled is touched.
                if (IsExpanded())
                {
                    return;
                }
                OnExpandedChanged(true);
                ArrowIcon.RenderTransform = new RotateTransform(0d);
                OnToggled();
            }
        }

        private sealed class RangeBorderContext
        {
            public FuseTrader_Pro Owner;
            public List<Border> AccentStrips;

            /// <summary>
            /// Rows outside the grid's RowDefinitions, negative ones included, report false instead
            /// of throwing.
            /// </summary>
            internal bool IsAutoRow(int row)
            {
                if (row >= 0 && row < Owner.overlayGrid.RowDefinitions.Count)
                {
                    return Owner.overlayGrid.RowDefinitions[row].Height.IsAuto;
                }
                return false;
            }

            /// <summary>
            /// Adds a 5 px transparent strip in column 0 spanning both rows inclusive, e.g. rows
            /// 3..6 give a span of 4. It ignores hit testing, so clicks reach the controls beneath.
            /// The strip is recorded in AccentStrips as well as added to the grid.
            /// </summary>
            internal void AddAccentStrip(int firstRow, int lastRow)
            {
                Border splitter = new Border
                {
                    Width = 5d,
                    Background = Brushes.Transparent,
                    IsHitTestVisible = false,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                Grid.SetRow(splitter, firstRow);
                Grid.SetRowSpan(splitter, lastRow - firstRow + 1);
                Grid.SetColumn(splitter, 0);
                Owner.overlayGrid.Children.Add(splitter);
                AccentStrips.Add(splitter);
            }
        }

        private sealed class RangeBorderSetContext
        {
            public FuseTrader_Pro Owner;
            public List<Border> Bands;

            /// <summary>
            /// Follows the same bounds rule as RangeBorderContext.IsAutoRow: an out-of-range row
            /// gives false.
            /// </summary>
            internal bool IsAutoRow(int row)
            {
                if (row >= 0 && row < Owner.overlayGrid.RowDefinitions.Count)
                {
                    return Owner.overlayGrid.RowDefinitions[row].Height.IsAuto;
                }
                return false;
            }

            /// <summary>
            /// Adds a band across four columns from firstRow to lastRow inclusive, with 1 px lines
            /// on the top and bottom only; rows 10..12 give a span of 3. dividerBackground and
            /// dividerBorderBrush are used without an Owner reference, so they are static members
            /// of the outer class.
            /// </summary>
            internal void AddBand(int firstRow, int lastRow)
            {
                Border band = new Border
                {
                    Background = dividerBackground,
                    BorderBrush = dividerBorderBrush,
                    BorderThickness = new Thickness(0d, 1d, 0d, 1d),
                    IsHitTestVisible = false
                };
                Grid.SetRow(band, firstRow);
                Grid.SetRowSpan(band, lastRow - firstRow + 1);
                Grid.SetColumnSpan(band, 4);
                Owner.overlayGrid.Children.Add(band);
                Bands.Add(band);
            }
        }

        private sealed class ToggleSwitchState
        {
            public bool IsToggled;
            public Border Track;
            public Border Knob;
            public Action<bool> OnToggled;

            /// <summary>
            /// Flips IsToggled first, then restyles the track and knob (knob on the right when on),
            /// and only then reports the new value, so OnToggled sees the switch already updated.
            /// </summary>
            internal void ToggleOnClick(object sender, MouseButtonEventArgs e)
            {
                IsToggled = !IsToggled;
                Track.Background = IsToggled ? onBrush : offBrush;
                Knob.HorizontalAlignment = IsToggled ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                OnToggled(IsToggled);
                e.Handled = true;
            }
        }

        private sealed class ArrowToggle
        {
            public Func<bool> GetState;
            public Action<bool> SetState;
            public TextBlock ArrowIcon;

            internal void ToggleOnClick(object sender, MouseButtonEventArgs e)
            {
                // The new state is the inverse of the current one. When it is true the arrow turns
                // to -90 degrees; otherwise it goes back to 0.
                bool collapsed = !GetState();
                SetState(collapsed);
                ArrowIcon.RenderTransform = new RotateTransform(collapsed ? -90 : 0);
                e.Handled = true;
            }
        }

        private sealed class ActionInvoker
        {
            public Action OnInvoke;

            internal void InvokeOnClick(object sender, RoutedEventArgs e)
            {
                OnInvoke();
            }
        }

        private sealed class ComboBoxStyler
        {
            public ComboBox ComboBox;
            public Brush ItemBackground;
            public Action OnClick;

            internal void StyleDropDown()
            {
                // Any exception during styling is swallowed, and the dropdown keeps its default
                // look.
                try
                {
                    // ApplyTemplate builds the template so that FindName can find the popup part
                    // even before the box has been shown.
                    ComboBox.ApplyTemplate();
                    // Every step here is null-conditional. A missing template, a part that is not
                    // a Popup, or a popup without a FrameworkElement child all give null, and the
                    // method exits.
                    FrameworkElement popupChild = (ComboBox.Template?.FindName(UiStrings.PopupPartName(), ComboBox) as Popup)?.Child as FrameworkElement;
                    if (popupChild == null)
                    {
                        return;
                    }
                    // The child's own template is applied as well, so its inner Borders and
                    // ScrollViewers are in the visual tree before they are restyled.
                    popupChild.ApplyTemplate();
                    foreach (Border border in FindVisualChildren<Border>(popupChild))
                    {
                        border.BorderThickness = new Thickness(0d);
                        border.Background = ItemBackground;
                    }
                    foreach (ScrollViewer scrollViewer in FindVisualChildren<ScrollViewer>(popupChild))
                    {
                        scrollViewer.BorderThickness = new Thickness(0d);
                    }
                }
                catch
                {
                }
            }

            internal void HandleClick(object sender, RoutedEventArgs e)
            {
                OnClick();
            }

            /// <summary>
            /// Opening the dropdown runs the same OnClick callback as a click does.
            /// </summary>
            internal void HandleOpened(object sender, EventArgs e)
            {
                OnClick();
            }
        }

        private sealed class GroupImpactState
        {
            public string Impact;

            /// <summary>
            /// Both predicates use ordinal, case-sensitive string equality on Impact and give the
            /// same result for any item.
            /// </summary>
            internal bool MatchesImpact(FTPNewsEventItem item)
            {
                return item.Impact == Impact;
            }

            internal bool IsSameImpact(FTPNewsEventItem item)
            {
                return item.Impact == Impact;
            }
        }

        private sealed class ChartRefresher
        {
            public ChartControl Chart;
            public FuseTrader_Pro Owner;

            /// <summary>
            /// Each step has its own try block, so a failed RebuildNewsList still lets the chart be
            /// invalidated and redrawn.
            /// </summary>
            internal void RefreshChart()
            {
                try
                {
                    Owner.RebuildNewsList();
                }
                catch
                {
                }
                try
                {
                    Chart.InvalidateVisual();
                }
                catch
                {
                }
            }
        }

        private sealed class AfterTimeFilter
        {
            public DateTime Cutoff;

            internal bool IsAfterCutoff(FTPNewsEventItem item)
            {
                // The test is strictly later: an item whose Time equals Cutoff is excluded.
                return item.Time > Cutoff;
            }
        }

        private sealed class DateFilterContext
        {
            public DateTime Day;

            /// <summary>
            /// An item matches only if its Impact equals UiStrings.ImpactLevel() and its calendar
            /// date equals Day. Because item.Time.Date is at midnight, a Day that carries a time of
            /// day matches nothing.
            /// </summary>
            internal bool MatchesImpactOnDay(FTPNewsEventItem item)
            {
                if (item.Impact == UiStrings.ImpactLevel())
                {
                    return item.Time.Date == Day;
                }
                return false;
            }
        }

        /// <summary>
        /// Applies the same test as AfterTimeFilter, keeping only items whose Time is strictly
        /// greater than Cutoff.
        /// </summary>
        private sealed class AfterCutoffFilter
        {
            public DateTime Cutoff;

            internal bool IsAfterCutoff(FTPNewsEventItem item)
            {
                return item.Time > Cutoff;
            }
        }

        private sealed class AlertWindowContext
        {
            public FuseTrader_Pro Owner;
            public Window Window;

            internal void CloseWindow(object sender, RoutedEventArgs e)
            {
                Window.Close();
            }

            /// <summary>
            /// Removes the window from the owner's openWindows list. It takes EventArgs, so it can
            /// be attached to window events with that signature.
            /// </summary>
            internal void UntrackWindow(object sender, EventArgs e)
            {
                Owner.openWindows.Remove(Window);
            }
        }

        /// <summary>
        /// Yields the visual-tree descendants of Root that are of type T. For each direct child,
        /// the child itself comes first if it matches, then whatever FindVisualChildren&lt;T&gt;
        /// yields for that child, before the next child is visited.
        /// </summary>
        private sealed class DescendantEnumerator<T> : IEnumerable<T> where T : DependencyObject
        {
            public DependencyObject Root;

            public DescendantEnumerator(int state)
            {
            }

            public IEnumerator<T> GetEnumerator()
            {
                // A null Root gives an empty sequence rather than throwing.
                if (Root == null)
                {
                    yield break;
                }
                // The child count is read again on every pass, and the iterator is lazy, so the
                // tree is walked only as far as the caller enumerates.
                for (int childIndex = 0; childIndex < VisualTreeHelper.GetChildrenCount(Root); childIndex++)
                {
                    DependencyObject childElement = VisualTreeHelper.GetChild(Root, childIndex);
                    T match = childElement as T;
                    if (match != null)
                    {
                        yield return match;
                    }
                    foreach (T descendant in FindVisualChildren<T>(childElement))
                    {
                        yield return descendant;
                    }
                }
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        /// <summary>
        /// Valid is 0, so a default value of this enum means valid.
        /// </summary>
        private enum DragPriceValidity
        {
            Valid = 0,
            Invalid = 1
        }

        /// <summary>
        /// None is 0, so default(ChartHitTarget) means nothing was hit.
        /// </summary>
        private enum ChartHitTarget
        {
            None = 0,
            StopLoss = 1,
            Target = 2,
            Entry = 3
        }
    }
}

using System.Collections.Generic;
using System.Windows;
using UiStrings = Localization.UiStrings;

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
	public partial class FuseTrader_Pro : Indicator
	{
		/// <summary>
		/// The last step of State.DataLoaded. It runs after the licence and trial state are applied,
		/// so the welcome popup, which offers the trial only while unlicensed, sees the final state.
		/// The licence dialogs' trial button opens the trial offer through RefreshAction.
		/// </summary>
		private void FinishDataLoaded()
		{
			RefreshAction = RebuildVisibleTradePanels;
			TryShowWelcomePopup();
		}

		/// <summary>
		/// Every visual descendant of root that is a T, depth first, each before its own
		/// descendants. DescendantEnumerator does the walk when the result is enumerated.
		/// </summary>
		private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
		{
			// -2 is the state of an iterator not yet enumerated; the enumerator ignores it.
			DescendantEnumerator<T> walk = new DescendantEnumerator<T>(-2);
			walk.Root = root;
			return walk;
		}

		private static IEnumerable<T> AllOfType<T>(DependencyObject root) where T : DependencyObject
		{
			return FindVisualChildren<T>(root);
		}

		private static IEnumerable<T> FindDescendants<T>(DependencyObject root) where T : DependencyObject
		{
			return FindVisualChildren<T>(root);
		}
	}
}

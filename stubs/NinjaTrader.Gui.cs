// Stand-in for NinjaTrader 8's API (NinjaTrader.Gui): dash styles, strokes and brush serialization.
// NinjaTrader is the host program that loads the indicator; this holds only the members the code calls.
using System.Windows.Media;

namespace NinjaTrader.Gui
{
	public enum DashStyleHelper { Dash, DashDot, DashDotDot, Dot, Solid }

	public class Stroke
	{
		public Brush Brush { get; set; }
	}

	public static class Serialize
	{
		public static string BrushToString(Brush brush)
		{
			return brush == null ? string.Empty : new BrushConverter().ConvertToInvariantString(brush);
		}

		public static Brush StringToBrush(string text)
		{
			return string.IsNullOrEmpty(text) ? null : (Brush)new BrushConverter().ConvertFromInvariantString(text);
		}
	}
}

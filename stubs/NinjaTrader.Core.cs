// Stand-in for NinjaTrader 8's API (NinjaTrader.Core): NinjaTrader's folders, clock, options and the shared
// DirectWrite factory. NinjaTrader is the host program; this holds only the members the code calls. The
// folders are set by the host (or the example) and default to the current user's application data.
using System;
using System.IO;

namespace NinjaTrader.Core
{
	public class GeneralOptions
	{
		public TimeZoneInfo TimeZoneInfo { get; set; }
	}

	public static class Globals
	{
		private static SharpDX.DirectWrite.Factory directWriteFactory;

		public static string UserDataDir { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NinjaTrader 8") + Path.DirectorySeparatorChar;
		public static string InstallDir { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
		public static GeneralOptions GeneralOptions { get; } = new GeneralOptions();
		public static DateTime MinDate { get { return new DateTime(1800, 1, 1); } }
		public static DateTime Now { get { return DateTime.Now; } }

		public static SharpDX.DirectWrite.Factory DirectWriteFactory
		{
			get { return directWriteFactory ?? (directWriteFactory = new SharpDX.DirectWrite.Factory()); }
		}
	}
}

// Stand-in for NinjaTrader 8's API (NinjaTrader.NinjaScript.Indicators): the partial Indicator class that
// every indicator derives from and that NinjaTrader's generated code extends with factories, and plain stand-ins
// of the built-in indicators the Market Analyzer column forwards to. NinjaTrader is the host program and computes
// those indicators; here a factory returns an instance that holds its input and parameters.
using System;
using NinjaTrader.Data;
using NinjaTrader.Gui.NinjaScript;

namespace NinjaTrader.NinjaScript.Indicators
{
	public enum HLCCalculationModeWoodie { CalcFromIntradayData, DailyBars, UserDefinedValues }
	public enum CumulativeDeltaType { BidAsk, UpDownTick, UpDownTickFilter }
	public enum CumulativeDeltaPeriod { Bar, Session }
	public enum BaseVolumeRange { Absolute, Relative }
	public enum OpacityDistribution { Linear, Exponential }
	public enum MarketProfileType { Volume, Price }
	public enum MarketProfilePeriod { Bars, Sessions }
	public enum MarketProfileResolution { Tick, Minute }
	public enum VWAPResolution { Standard, Tick }
	public enum VWAPStandardDeviations { None, One, Two, Three }
	public enum TradeDetectorBaseLargeVolumeOn { Absolute, Average }
	public enum TradeDetectorSizeBase { Volume, Range }

	public partial class Indicator : IndicatorRenderBase
	{
		/// <summary>Returns the cached indicator on the same input, else adds the new one, set to that input.</summary>
		protected T CacheIndicator<T>(T indicator, ISeries<double> input, ref T[] cache) where T : Indicator
		{
			if (cache != null)
				foreach (T cached in cache)
					if (cached != null && cached.EqualsInput(input)) return cached;
			indicator.Input = input;
			indicator.Parent = this;
			int length = cache == null ? 0 : cache.Length;
			Array.Resize(ref cache, length + 1);
			cache[length] = indicator;
			return indicator;
		}

		/// <summary>
		/// These factories neither call CacheIndicator nor set Parent, so each call builds a new
		/// instance that only stores its arguments, whereas NinjaTrader's generated factories
		/// return the cached instance when input and parameters match.
		/// </summary>
		public WoodiesCCI WoodiesCCI(ISeries<double> input, int chopIndicatorWidth, int neutralBars, int period, int periodEma, int periodLinReg, int periodTurbo, int sideWinderLimit0, int sideWinderLimit1, int sideWinderWidth) { return new WoodiesCCI { Input = input, ChopIndicatorWidth = chopIndicatorWidth, NeutralBars = neutralBars, Period = period, PeriodEma = periodEma, PeriodLinReg = periodLinReg, PeriodTurbo = periodTurbo, SideWinderLimit0 = sideWinderLimit0, SideWinderLimit1 = sideWinderLimit1, SideWinderWidth = sideWinderWidth }; }
		public WoodiesPivots WoodiesPivots(ISeries<double> input, HLCCalculationModeWoodie priorDayHlc, int width) { return new WoodiesPivots { Input = input, PriorDayHlc = priorDayHlc, Width = width }; }
		public WisemanAlligator WisemanAlligator(ISeries<double> input, int jawPeriod, int teethPeriod, int lipsPeriod, int jawOffset, int teethOffset, int lipsOffset) { return new WisemanAlligator { Input = input, JawPeriod = jawPeriod, TeethPeriod = teethPeriod, LipsPeriod = lipsPeriod, JawOffset = jawOffset, TeethOffset = teethOffset, LipsOffset = lipsOffset }; }
		public WisemanAwesomeOscillator WisemanAwesomeOscillator(ISeries<double> input) { return new WisemanAwesomeOscillator { Input = input }; }
		public WisemanFractal WisemanFractal(ISeries<double> input, int strength, int triangleOffset) { return new WisemanFractal { Input = input, Strength = strength, TriangleOffset = triangleOffset }; }
		public OrderFlowCumulativeDelta OrderFlowCumulativeDelta(ISeries<double> input, CumulativeDeltaType deltaType, CumulativeDeltaPeriod period, int sizeFilter) { return new OrderFlowCumulativeDelta { Input = input, DeltaType = deltaType, Period = period, SizeFilter = sizeFilter }; }
		public OrderFlowMarketDepthMap OrderFlowMarketDepthMap(ISeries<double> input, BaseVolumeRange baseRange, int maxRange, int minRange, OpacityDistribution opacityDistribution, int depthMargin, bool extendLastKnown, bool showBidAskLine) { return new OrderFlowMarketDepthMap { Input = input, BaseRange = baseRange, MaxRange = maxRange, MinRange = minRange, OpacityDistribution = opacityDistribution, DepthMargin = depthMargin, ExtendLastKnown = extendLastKnown, ShowBidAskLine = showBidAskLine }; }
		public OrderFlowVolumeProfile OrderFlowVolumeProfile(ISeries<double> input, MarketProfileType profileType, MarketProfilePeriod profilePeriod, int sessions, TradingHours tradingHoursInstance, MarketProfileResolution resolution, int valueAreaPercent, int initialBalanceMinutes) { return new OrderFlowVolumeProfile { Input = input, ProfileType = profileType, ProfilePeriod = profilePeriod, Sessions = sessions, TradingHoursInstance = tradingHoursInstance, Resolution = resolution, ValueAreaPercent = valueAreaPercent, InitialBalanceMinutes = initialBalanceMinutes }; }
		public OrderFlowVWAP OrderFlowVWAP(ISeries<double> input, VWAPResolution resolution, TradingHours tradingHoursInstance, VWAPStandardDeviations numStandardDeviations, double sD1Multiplier, double sD2Multiplier, double sD3Multiplier) { return new OrderFlowVWAP { Input = input, Resolution = resolution, TradingHoursInstance = tradingHoursInstance, NumStandardDeviations = numStandardDeviations, SD1Multiplier = sD1Multiplier, SD2Multiplier = sD2Multiplier, SD3Multiplier = sD3Multiplier }; }
		public OrderFlowTradeDetector OrderFlowTradeDetector(ISeries<double> input, TradeDetectorBaseLargeVolumeOn baseLargeVolumeOn, int minimumVolumeForMarker, int maximumMarkerSize, TradeDetectorSizeBase baseMarkerSizeOn, bool hoverValues) { return new OrderFlowTradeDetector { Input = input, BaseLargeVolumeOn = baseLargeVolumeOn, MinimumVolumeForMarker = minimumVolumeForMarker, MaximumMarkerSize = maximumMarkerSize, BaseMarkerSizeOn = baseMarkerSizeOn, HoverValues = hoverValues }; }
	}

	public class WoodiesCCI : Indicator
	{
		public int ChopIndicatorWidth { get; set; }
		public int NeutralBars { get; set; }
		public int Period { get; set; }
		public int PeriodEma { get; set; }
		public int PeriodLinReg { get; set; }
		public int PeriodTurbo { get; set; }
		public int SideWinderLimit0 { get; set; }
		public int SideWinderLimit1 { get; set; }
		public int SideWinderWidth { get; set; }
	}

	public class WoodiesPivots : Indicator
	{
		public HLCCalculationModeWoodie PriorDayHlc { get; set; }
		public int Width { get; set; }
	}

	public class WisemanAlligator : Indicator
	{
		public int JawPeriod { get; set; }
		public int TeethPeriod { get; set; }
		public int LipsPeriod { get; set; }
		public int JawOffset { get; set; }
		public int TeethOffset { get; set; }
		public int LipsOffset { get; set; }
	}

	public class WisemanAwesomeOscillator : Indicator
	{
	}

	public class WisemanFractal : Indicator
	{
		public int Strength { get; set; }
		public int TriangleOffset { get; set; }
	}

	public class OrderFlowCumulativeDelta : Indicator
	{
		public CumulativeDeltaType DeltaType { get; set; }
		public CumulativeDeltaPeriod Period { get; set; }
		public int SizeFilter { get; set; }
	}

	public class OrderFlowMarketDepthMap : Indicator
	{
		public BaseVolumeRange BaseRange { get; set; }
		public int MaxRange { get; set; }
		public int MinRange { get; set; }
		public OpacityDistribution OpacityDistribution { get; set; }
		public int DepthMargin { get; set; }
		public bool ExtendLastKnown { get; set; }
		public bool ShowBidAskLine { get; set; }
	}

	public class OrderFlowVolumeProfile : Indicator
	{
		public MarketProfileType ProfileType { get; set; }
		public MarketProfilePeriod ProfilePeriod { get; set; }
		public int Sessions { get; set; }
		public TradingHours TradingHoursInstance { get; set; }
		public MarketProfileResolution Resolution { get; set; }
		public int ValueAreaPercent { get; set; }
		public int InitialBalanceMinutes { get; set; }
	}

	public class OrderFlowVWAP : Indicator
	{
		public VWAPResolution Resolution { get; set; }
		public TradingHours TradingHoursInstance { get; set; }
		public VWAPStandardDeviations NumStandardDeviations { get; set; }
		public double SD1Multiplier { get; set; }
		public double SD2Multiplier { get; set; }
		public double SD3Multiplier { get; set; }
	}

	public class OrderFlowTradeDetector : Indicator
	{
		public TradeDetectorBaseLargeVolumeOn BaseLargeVolumeOn { get; set; }
		public int MinimumVolumeForMarker { get; set; }
		public int MaximumMarkerSize { get; set; }
		public TradeDetectorSizeBase BaseMarkerSizeOn { get; set; }
		public bool HoverValues { get; set; }
	}
}

/*
 * Market Analyzer column that owns a helper Indicator, sytaRa, and offers indicator factory
 * methods by forwarding each call to it. The constructor creates the helper, sets this column as
 * its parent and adds it to NinjaScripts under a lock. The IsDataSeriesRequired setter then keeps
 * the helper's flag equal to the column's. Each factory comes in two overloads: one takes an
 * explicit input series, and the other passes the column's own Input. LongDescription looks up
 * localized text keyed by the runtime type name.
 */
#region Using declarations
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using SharpDX;
using SharpDX.Direct2D1;
using Brush = System.Windows.Media.Brush;
#endregion

// This namespace holds Market Analyzer columns in this folder and is required. Do not change it.
namespace NinjaTrader.NinjaScript.MarketAnalyzerColumns
{
    public class MarketAnalyzerColumn : MarketAnalyzerColumnBase
    {
        /// <summary>
        /// Set once in the constructor. Every forwarding method below dereferences it, so they rely
        /// on the constructor having run.
        /// </summary>
        private Indicators.Indicator sytaRa;

        public MarketAnalyzerColumn() : base()
        {
            // The add is made under a lock on NinjaScripts, so it cannot interleave with other
            // code that locks the same collection. Inside the object initializer, the right-hand
            // IsDataSeriesRequired is this column's property, so the helper starts with the
            // column's current value. sytaRa is assigned before Add runs.
            lock (NinjaScripts)
                NinjaScripts.Add(sytaRa = new Indicators.Indicator()
                {
                    IsDataSeriesRequired = IsDataSeriesRequired,
                    Parent = this
                });
        }

        /// <summary>
        /// Declared without override, so it hides the base member. Only sets made through this type
        /// reach the syncing setter; a set through a MarketAnalyzerColumnBase reference updates the
        /// base flag alone.
        /// </summary>
        [Browsable(false)]
        public bool IsDataSeriesRequired
        {
            get => base.IsDataSeriesRequired;
            set
            {
                base.IsDataSeriesRequired = value;

                // The null check covers any set made before the constructor has assigned sytaRa;
                // such a set updates only the base flag.
                if (sytaRa != null)
                    sytaRa.IsDataSeriesRequired = value;
            }
        }

        /// <summary>
        /// Uses GetType() rather than the declaring class, so a derived column gets its own
        /// resource key.
        /// </summary>
        [Browsable(false)]
        public override string LongDescription
            => LookupDescription(GetType());

        internal static string LookupDescription(
            System.Type c)
        {
            // The key is built from the type's short name; for this class it is
            // "Gui.NinjaScript.MarketAnalyzerColumn.MarketAnalyzerColumn".
            // ResourceManager.GetString returns null when the key is absent, and a null Culture
            // means the current UI culture is used.
            return NinjaTrader.Custom.Resource.ResourceManager.GetString(
                "Gui.NinjaScript.MarketAnalyzerColumn." + c.Name,
                NinjaTrader.Custom.Resource.Culture);
        }

        #region Indicators

        /// <summary>
        /// The overloads without an input pass the column's Input series. The overloads that take
        /// input forward the caller's series unchanged, and all other arguments keep their order.
        /// </summary>
        public Indicators.WoodiesCCI WoodiesCCI(int chopIndicatorWidth, int neutralBars, int period, int periodEma, int periodLinReg, int periodTurbo, int sideWinderLimit0, int sideWinderLimit1, int sideWinderWidth)
        {
            return sytaRa.WoodiesCCI(Input, chopIndicatorWidth, neutralBars, period, periodEma, periodLinReg, periodTurbo, sideWinderLimit0, sideWinderLimit1, sideWinderWidth);
        }

        public Indicators.WoodiesCCI WoodiesCCI(ISeries<double> input, int chopIndicatorWidth, int neutralBars, int period, int periodEma, int periodLinReg, int periodTurbo, int sideWinderLimit0, int sideWinderLimit1, int sideWinderWidth)
        {
            return sytaRa.WoodiesCCI(input, chopIndicatorWidth, neutralBars, period, periodEma, periodLinReg, periodTurbo, sideWinderLimit0, sideWinderLimit1, sideWinderWidth);
        }

        public Indicators.WoodiesPivots WoodiesPivots(Indicators.HLCCalculationModeWoodie priorDayHlc, int width)
        {
            return sytaRa.WoodiesPivots(Input, priorDayHlc, width);
        }

        public Indicators.WoodiesPivots WoodiesPivots(ISeries<double> input, Indicators.HLCCalculationModeWoodie priorDayHlc, int width)
        {
            return sytaRa.WoodiesPivots(input, priorDayHlc, width);
        }

        public Indicators.WisemanAlligator WisemanAlligator(int jawPeriod, int teethPeriod, int lipsPeriod, int jawOffset, int teethOffset, int lipsOffset)
        {
            return sytaRa.WisemanAlligator(Input, jawPeriod, teethPeriod, lipsPeriod, jawOffset, teethOffset, lipsOffset);
        }

        public Indicators.WisemanAlligator WisemanAlligator(ISeries<double> input, int jawPeriod, int teethPeriod, int lipsPeriod, int jawOffset, int teethOffset, int lipsOffset)
        {
            return sytaRa.WisemanAlligator(input, jawPeriod, teethPeriod, lipsPeriod, jawOffset, teethOffset, lipsOffset);
        }

        public Indicators.WisemanAwesomeOscillator WisemanAwesomeOscillator()
        {
            return sytaRa.WisemanAwesomeOscillator(Input);
        }

        public Indicators.WisemanAwesomeOscillator WisemanAwesomeOscillator(ISeries<double> input)
        {
            return sytaRa.WisemanAwesomeOscillator(input);
        }

        public Indicators.WisemanFractal WisemanFractal(int strength, int triangleOffset)
        {
            return sytaRa.WisemanFractal(Input, strength, triangleOffset);
        }

        public Indicators.WisemanFractal WisemanFractal(ISeries<double> input, int strength, int triangleOffset)
        {
            return sytaRa.WisemanFractal(input, strength, triangleOffset);
        }

        /// <summary>
        /// Enum arguments such as deltaType and period are passed through as given, and nothing
        /// here checks sizeFilter or the other numbers.
        /// </summary>
        public Indicators.OrderFlowCumulativeDelta OrderFlowCumulativeDelta(Indicators.CumulativeDeltaType deltaType, Indicators.CumulativeDeltaPeriod period, int sizeFilter)
        {
            return sytaRa.OrderFlowCumulativeDelta(Input, deltaType, period, sizeFilter);
        }

        public Indicators.OrderFlowCumulativeDelta OrderFlowCumulativeDelta(ISeries<double> input, Indicators.CumulativeDeltaType deltaType, Indicators.CumulativeDeltaPeriod period, int sizeFilter)
        {
            return sytaRa.OrderFlowCumulativeDelta(input, deltaType, period, sizeFilter);
        }

        public Indicators.OrderFlowMarketDepthMap OrderFlowMarketDepthMap(Indicators.BaseVolumeRange baseRange, int maxRange, int minRange, Indicators.OpacityDistribution opacityDistribution, int depthMargin, bool extendLastKnown, bool showBidAskLine)
        {
            return sytaRa.OrderFlowMarketDepthMap(Input, baseRange, maxRange, minRange, opacityDistribution, depthMargin, extendLastKnown, showBidAskLine);
        }

        public Indicators.OrderFlowMarketDepthMap OrderFlowMarketDepthMap(ISeries<double> input, Indicators.BaseVolumeRange baseRange, int maxRange, int minRange, Indicators.OpacityDistribution opacityDistribution, int depthMargin, bool extendLastKnown, bool showBidAskLine)
        {
            return sytaRa.OrderFlowMarketDepthMap(input, baseRange, maxRange, minRange, opacityDistribution, depthMargin, extendLastKnown, showBidAskLine);
        }

        /// <summary>
        /// tradingHoursInstance is passed on with the input, and how sessions and valueAreaPercent
        /// are applied is left to the helper.
        /// </summary>
        public Indicators.OrderFlowVolumeProfile OrderFlowVolumeProfile(Indicators.MarketProfileType profileType, Indicators.MarketProfilePeriod profilePeriod, int sessions, TradingHours tradingHoursInstance, Indicators.MarketProfileResolution resolution, int valueAreaPercent, int initialBalanceMinutes)
        {
            return sytaRa.OrderFlowVolumeProfile(Input, profileType, profilePeriod, sessions, tradingHoursInstance, resolution, valueAreaPercent, initialBalanceMinutes);
        }

        public Indicators.OrderFlowVolumeProfile OrderFlowVolumeProfile(ISeries<double> input, Indicators.MarketProfileType profileType, Indicators.MarketProfilePeriod profilePeriod, int sessions, TradingHours tradingHoursInstance, Indicators.MarketProfileResolution resolution, int valueAreaPercent, int initialBalanceMinutes)
        {
            return sytaRa.OrderFlowVolumeProfile(input, profileType, profilePeriod, sessions, tradingHoursInstance, resolution, valueAreaPercent, initialBalanceMinutes);
        }

        public Indicators.OrderFlowVWAP OrderFlowVWAP(Indicators.VWAPResolution resolution, TradingHours tradingHoursInstance, Indicators.VWAPStandardDeviations numStandardDeviations, double sD1Multiplier, double sD2Multiplier, double sD3Multiplier)
        {
            return sytaRa.OrderFlowVWAP(Input, resolution, tradingHoursInstance, numStandardDeviations, sD1Multiplier, sD2Multiplier, sD3Multiplier);
        }

        public Indicators.OrderFlowVWAP OrderFlowVWAP(ISeries<double> input, Indicators.VWAPResolution resolution, TradingHours tradingHoursInstance, Indicators.VWAPStandardDeviations numStandardDeviations, double sD1Multiplier, double sD2Multiplier, double sD3Multiplier)
        {
            return sytaRa.OrderFlowVWAP(input, resolution, tradingHoursInstance, numStandardDeviations, sD1Multiplier, sD2Multiplier, sD3Multiplier);
        }

        public Indicators.OrderFlowTradeDetector OrderFlowTradeDetector(Indicators.TradeDetectorBaseLargeVolumeOn baseLargeVolumeOn, int minimumVolumeForMarker, int maximumMarkerSize, Indicators.TradeDetectorSizeBase baseMarkerSizeOn, bool hoverValues)
        {
            return sytaRa.OrderFlowTradeDetector(Input, baseLargeVolumeOn, minimumVolumeForMarker, maximumMarkerSize, baseMarkerSizeOn, hoverValues);
        }

        public Indicators.OrderFlowTradeDetector OrderFlowTradeDetector(ISeries<double> input, Indicators.TradeDetectorBaseLargeVolumeOn baseLargeVolumeOn, int minimumVolumeForMarker, int maximumMarkerSize, Indicators.TradeDetectorSizeBase baseMarkerSizeOn, bool hoverValues)
        {
            return sytaRa.OrderFlowTradeDetector(input, baseLargeVolumeOn, minimumVolumeForMarker, maximumMarkerSize, baseMarkerSizeOn, hoverValues);
        }

        /// <summary>
        /// FuseTrader_Pro is in the Indicators.SytaRa namespace but is created through the same
        /// helper, with Input as its series when none is given.
        /// </summary>
        public Indicators.SytaRa.FuseTrader_Pro FuseTrader_Pro()
        {
            return sytaRa.FuseTrader_Pro(Input);
        }

        public Indicators.SytaRa.FuseTrader_Pro FuseTrader_Pro(ISeries<double> input)
        {
            return sytaRa.FuseTrader_Pro(input);
        }

        #endregion
    }

}

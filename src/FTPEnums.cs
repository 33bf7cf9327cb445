/// <summary>Licence state: no valid licence, paid, trial running, trial in its last stage, trial over.</summary>
public enum FTPLicMode { Invalid, Paid, TrialActive, TrialClosing, TrialEnded }

/// <summary>Unit of P&amp;L and distances shown in the panel.</summary>
public enum FTPDisplayUnit { Currency, Points, Ticks }

/// <summary>How the auto break-even offset is chosen: set by hand, or covering the fees.</summary>
public enum FTPAutoBEOffsetMode { Manual, FeeCover }

/// <summary>Key held with a chart click to place an order.</summary>
public enum FTPClickOrderModifier { None, Shift, Ctrl, Alt }

public enum FTPLatencyContent { StatusAndLatency }

public enum FTPLatencyTerminology { Actionable }

public enum FTPNewsLineDashStyle { Solid, Dashed, Dotted }

public enum FTPPriceLabelPrefixStyle { Short }

public enum FTPWMPosition { TopLeft }

/// <summary>Bracket presets; each value is the preset's number.</summary>
public enum FTPBracketPreset { Preset1 = 1, Preset2 = 2, Preset3 = 3, Preset4 = 4, Preset5 = 5 }

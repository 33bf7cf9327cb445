using System;

/// <summary>
/// A parsed news headline.
/// </summary>
public class FTPNewsEventItem
{
    public DateTime Time { get; set; }

    /// <summary>
    /// The headline text (title only).
    /// </summary>
    public string Headline { get; set; }

    public string TooltipText { get; set; }
    public string Impact { get; set; }
    public string Country { get; set; }
}

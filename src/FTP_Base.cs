using System.IO;

/// <summary>
/// Where the product's assembly stands.
/// </summary>
public static class FTP_Base
{
    /// <summary>The name of the folder that holds the product's assembly.</summary>
    public static string MyProductFolder
    {
        get { return Path.GetFileName(Path.GetDirectoryName(typeof(FTP_Base).Assembly.Location)) ?? string.Empty; }
    }
}

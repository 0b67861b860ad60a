namespace Plugins.Socket;

/// <summary>
/// The plug-in's hidden settings (port, cache timeout, timer interval). The table that holds them
/// is not part of this source, so every read fails.
/// </summary>
internal static class EmbeddedData
{
    public static int GetInt(int index) => throw NotInSource();

    public static double GetDouble(int index) => throw NotInSource();

    internal static NotSupportedException NotInSource() =>
        new("The plug-in's hidden data table is not part of the source.");
}

/// <summary>
/// The plug-in's hidden strings (process names, document types). The table that holds them is
/// not part of this source, so every read fails.
/// </summary>
internal static class StringTable
{
    public static string GetString(int index) => throw EmbeddedData.NotInSource();
}

using System;

/// <summary>
/// The plug-in's hidden numeric constants. The table that holds them is not part of this source,
/// so every read fails.
/// </summary>
internal static class Constants
{
  public static int fa(int index) => throw new NotSupportedException("The plug-in's hidden constant table is not part of the source.");
}

/// <summary>
/// The plug-in's hidden strings. The table that holds them is not part of this source, so every
/// read fails.
/// </summary>
internal static class StringDecryptor
{
  public static string Lookup(int index) => throw new NotSupportedException("The plug-in's hidden string table is not part of the source.");
}

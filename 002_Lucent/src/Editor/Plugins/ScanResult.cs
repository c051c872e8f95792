namespace Lucent.Editor.Plugins;

/// <summary>One effect found inside a plugin file.</summary>
public sealed record ScannedEffect(
    string ClassId,
    string Name,
    string Vendor,
    string Version,
    string Categories);

/// <summary>
/// What a scan found in one plugin file, and whether it could be looked at at all.
///
/// Kept apart because those are different problems: a file that can't be read is a problem with
/// the file, while a file that reads fine and has nothing in it is just how it is.
/// </summary>
public sealed record ScanResult(IReadOnlyList<ScannedEffect> Effects, string? Error);

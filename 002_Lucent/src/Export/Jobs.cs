namespace Lucent.Export;

/// <summary>
/// One conversion: where it reads from, where it writes to, and whether it may replace a file
/// already there.
/// </summary>
public sealed record ConvertJob(string Source, string Destination, bool ReplaceExisting);

/// <param name="Note">
/// Not a failure: something worth reporting about a conversion that did succeed.
/// </param>
public sealed record ConvertResult(ConvertJob Job, string? Error, string? Note)
{
    /// <summary>
    /// A job that succeeded can still carry a Note.
    /// </summary>
    public bool Succeeded => Error is null;
}

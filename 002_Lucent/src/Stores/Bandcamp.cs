namespace Lucent.Stores;

/// <summary>
/// Thrown with a message only; it carries no other data.
/// </summary>
public sealed class BandcampSignInException(string message) : Exception(message);

/// <summary>
/// Like the sign-in error, it carries only its message.
/// </summary>
public sealed class BandcampPageException(string message) : Exception(message);

/// <summary>One purchased release, or a pre-order.</summary>
public sealed record BandcampPurchase(
    string Id,
    string Artist,
    string Title,
    string DownloadPage,
    bool IsPreorder);

/// <summary>One downloadable format of one release.</summary>
public sealed record BandcampDownload(
    string Url,
    string Format,
    bool IsZip,
    string Artist,
    string Title);

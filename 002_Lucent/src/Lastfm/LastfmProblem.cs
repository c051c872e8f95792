namespace Lucent.Lastfm;

/// <summary>
/// A refusal or a failure the service gave back, with the Last.fm
/// error code where it gave one.
/// </summary>
public sealed class LastfmProblem : Exception
{
    /// <summary>
    /// Code 0 stands for no code given, so a failure without a Last.fm code is never taken for
    /// sign-in or refusal.
    /// </summary>
    public LastfmProblem(string message, int code = 0, Exception? inner = null) :
        base(message, inner) => Code = code;

    /// <summary>the code Last.fm gave back, or 0 where it did not write one down</summary>
    public int Code { get; }

    /// <summary>whether the session key is the problem, and asking for a new one the whole answer to it</summary>
    public bool SignInGone => Code == 9;

    /// <summary>whether the call itself was refused as it stands, so sending it again will not help</summary>
    public bool Unsendable => Code == 6;
}

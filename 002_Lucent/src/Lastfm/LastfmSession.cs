namespace Lucent.Lastfm;

/// <summary>
/// Who the player is signed in as at Last.fm: their name there, and the
/// session key that lets the program act for them.
/// </summary>
public sealed record LastfmSession(string UserName, string Key);

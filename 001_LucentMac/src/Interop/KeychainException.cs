namespace Lucent.Mac.Interop;

/// <summary>A <c>SecItem</c> call that did not return <c>errSecSuccess</c>.</summary>
internal sealed class KeychainException : Exception
{
    /// <summary>
    /// The message is the system's description of the status, so building this exception calls back
    /// into Keychain.
    /// </summary>
    public KeychainException(int status) : base(Keychain.Describe(status)) => Status = status;

    /// <summary>The system's <c>OSStatus</c> for this failure.</summary>
    public int Status { get; }
}

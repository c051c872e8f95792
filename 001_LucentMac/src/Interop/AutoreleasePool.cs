namespace Lucent.Mac.Interop;

/// <summary>
/// Some Cocoa calls hand back objects that are only kept alive by whatever pool is in scope
/// (anything returned from a class factory — <c>NSColor::redColor()</c>, say — is exactly this).
/// Code running outside a real run loop, where the process's own pool never gets drained, or
/// running inside the loop but wanting the objects gone before it sleeps, opens one of its own
/// for the duration of the statements and drains it as it closes:
/// <code>
/// using (AutoreleasePool.Begin())
/// {
///     // calls whose results linger in an autorelease pool land here
/// }
/// </code>
/// </summary>
internal readonly struct AutoreleasePool : IDisposable
{
    /// <summary>
    /// The pool is created by Begin; a default-constructed struct holds zero here.
    /// </summary>
    private readonly nint _pool;

    private AutoreleasePool(nint pool) => _pool = pool;

    public static AutoreleasePool Begin() => new(ObjC.New("NSAutoreleasePool"));

    /// <summary>
    /// Draining releases the autoreleased objects and the pool itself, so Dispose has to run only
    /// once per Begin.
    /// </summary>
    public void Dispose() => ObjC.SendVoid(_pool, "drain");
}

namespace Lucent.Library;

// What deleting the checked rows will need from the rest of the library.
// Computed before anything is removed, because afterwards the link that
// connects a copy to its survivor is gone.
public sealed record DuplicateRemoval(IReadOnlyList<string> Remove,
    IReadOnlyDictionary<string, string> KeptCopy);

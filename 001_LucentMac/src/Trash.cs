using Lucent.Mac.Interop;

namespace Lucent.Mac;

/// <summary>
/// Removes files through the public NSFileManager.trashItemAtURL:resultingItemURL:error: API,
/// which puts them in the user's standard Trash. Reversible: users can restore the files from
/// the Trash.
/// </summary>
public static class Trash
{
    public const string Name = "Trash";

    /// <summary>
    /// Moves each existing path to the Trash and returns the ones that are genuinely gone —
    /// a path counts only when trashItemAtURL reports success and File.Exists confirms the
    /// source no longer exists. Missing and failed paths are simply left out of the result.
    /// </summary>
    public static System.Collections.Generic.List<string> MoveToTrash(System.Collections.Generic.IEnumerable<string> paths)
    {
        // Paths are added in input order, and only after their move is confirmed.
        var moved = new System.Collections.Generic.List<string>();
        foreach (var path in paths)
            if (System.IO.File.Exists(path))
            {
                // Each path drains its own autorelease pool, so native objects do not pile up over
                // a long list.
                using var pool = AutoreleasePool.Begin();
                var url = ObjC.Send(ObjC.Class("NSURL"), "fileURLWithPath:", StringHelper.Create(path).NativePtr);
                var fileManager = ObjC.Send(ObjC.Class("NSFileManager"), "defaultManager");
                // Both out-pointers are zero, so no error detail or new location is returned. A
                // failure only drops the path. The second File.Exists check catches a call that
                // reports success but leaves the file in place.
                if (ObjC.SendBool(fileManager, "trashItemAtURL:resultingItemURL:error:", url, System.IntPtr.Zero, System.IntPtr.Zero)
                    && !System.IO.File.Exists(path))
                    moved.Add(path);
            }
        return moved;
    }
}

namespace Lucent.Editor;

/// <summary>
/// An edit that cannot be made, worded for the editor's status line: "Silence to remove," not
/// a stack trace. Everything else escaping an edit is a bug, and gets one.
/// </summary>
public sealed class EditException(string message) : Exception(message);

namespace Lucent.Visualizer.MilkDrop;

/// <summary>EEL code that can't be read: a syntax error, with where it was found.</summary>
public sealed class EelException(string message) : Exception(message);

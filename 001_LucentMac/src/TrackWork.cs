using Lucent.Library;

namespace Lucent.Mac;

/// <summary>The tracks a track-info summary is made over: their file details.</summary>
internal struct TrackWork
{
    public IReadOnlyList<FileDetails> details;
}

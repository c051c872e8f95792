namespace Lucent.Mac.Audio;

/// <summary>
/// What the output ended up doing: the device, whether floating or exclusive, what it is feeding the hardware, and when told why.
/// </summary>
public sealed record OutputInfo(string Device, bool Exclusive, int SampleRate, int Bits, int Channels, bool Resampled, int SourceBits, string? Problem)
{
}

namespace Lucent.Audio;

/// <summary>
/// Shape of one equalizer band's filter. A low shelf raises or lowers everything below the
/// frequency, a high shelf everything above, and a peak only the band around it.
/// </summary>
public enum EqualizerFilterKind
{
    /// <summary>
    /// The first member is the default value of an unset field of this type.
    /// </summary>
    LowShelf,
    Peak,
    HighShelf,
}

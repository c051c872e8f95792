/*
 * Five ways tiles can be styled; AsTheyAre is first, so it is the default zero value.
 */
namespace Lucent.Layout;

public enum TileStyle
{
    AsTheyAre,
    Centred,
    CentredMirrored,
    Classic,
    Mirrored,
}

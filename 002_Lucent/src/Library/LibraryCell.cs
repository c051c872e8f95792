/*
 * Holds one cell's text and alignment, taking its width from the column size.
 */
namespace Lucent.Library;

public sealed record LibraryCell(string Text, ColumnSize Size, bool AlignRight)
{
    public double Width => Size.Width;
}

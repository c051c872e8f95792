namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// The frames of a delay line for effects that keep one.
/// </summary>
internal sealed class MiscDelayFrames
{
    private int[][] _slots = Array.Empty<int[]>();

    public int Count => _slots.Length;

    /// <summary>
    /// The largest number of full-size delay frames that fit within a byte budget, at four bytes
    /// per pixel.
    /// </summary>
    public static int MaxFrames(int pixels, long budgetBytes)
        => (int)Math.Clamp(budgetBytes / Math.Max(1L, pixels * 4L), 1L, int.MaxValue);

    public void Reset(int count) => _slots = count <= 0 ? Array.Empty<int[]>() : new int[count][];

    /// <summary>Copies a frame out of the delay line, clearing the target when the slot holds none.</summary>
    public void CopyOut(int slot, int[] target, int length)
    {
        // An out-of-range slot is treated as empty.
        var picture = (uint)slot < (uint)_slots.Length ? _slots[slot] : null;
        // A slot sized for another resolution counts as empty and clears the target.
        if (picture is null || picture.Length != length)
        {
            Array.Clear(target, 0, length);
            return;
        }

        Array.Copy(picture, target, length);
    }

    /// <summary>
    /// Copies a frame into the delay line; a buffer still shared with another slot forces a new one.
    /// </summary>
    public void CopyIn(int slot, int[] source, int length)
    {
        if ((uint)slot >= (uint)_slots.Length)
        {
            return;
        }

        int[]? existing = _slots[slot];
        // Writing into a buffer shared by Fill or Move would change every slot that points at it.
        if (existing is null || existing.Length != length || IsShared(slot, existing))
        {
            existing = new int[length];
            _slots[slot] = existing;
        }

        Array.Copy(source, existing, length);
    }

    /// <summary>Copies a run of slots within the delay line, overlapping runs included.</summary>
    public void Move(int from, int to, int count)
    {
        if (from < 0 || to < 0)
        {
            return;
        }

        // Only references move, so slots can end up sharing one buffer, which CopyIn then
        // separates.
        count = Math.Min(count, Math.Min(_slots.Length - from, _slots.Length - to));
        if (count > 0)
        {
            Array.Copy(_slots, from, _slots, to, count);
        }
    }

    /// <summary>Points a run of slots at one shared frame.</summary>
    public void Fill(int from, int to, int source)
    {
        if ((uint)source >= (uint)_slots.Length)
        {
            return;
        }

        for (int i = Math.Max(0, from); i < Math.Min(to, _slots.Length); i++)
        {
            _slots[i] = _slots[source];
        }
    }

    private bool IsShared(int slot, int[] picture)
    {
        for (int i = 0; i < _slots.Length; i++)
        {
            if (i != slot && ReferenceEquals(_slots[i], picture))
            {
                return true;
            }
        }

        return false;
    }
}

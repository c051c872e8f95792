using System;
using System.Collections.Generic;

namespace Lucent.Visualizer.MilkDrop;

/// <summary>
/// A preset's own variables, as one indexable block. Each name is resolved once,
/// when the expressions are compiled, and the engine reads the registers directly
/// afterwards.
/// </summary>
public sealed class EelContext
{
    /// <summary>
    /// Ordinal comparison keeps differently cased names as separate registers.
    /// </summary>
    private readonly Dictionary<string, int> _indices = new(StringComparer.Ordinal);
    private EelMemory? _megabuf;

    /// <summary>IEEE values are required by NaN tests, so these registers are doubles.</summary>
    public double[] Values { get; private set; } = new double[32];

    /// <summary>The user defined callable `function` delegates available to this preset.</summary>
    public Dictionary<string, Delegate> Functions { get; } = new(StringComparer.Ordinal);

    public EelContext(EelGlobals globals) => Globals = globals;

    public EelGlobals Globals { get; }
    public int Count => _indices.Count;
    public bool Has(string name) => _indices.ContainsKey(name);
    /// <summary>This preset's private addressed scratch memory, clean at init.</summary>
    public EelMemory Megabuf => _megabuf ??= new EelMemory();

    /// <summary>The register an indexed name is stored in, allocated on first use.</summary>
    public int Index(string name)
    {
        if (_indices.TryGetValue(name, out var index))
        {
            return index;
        }

        // Registers are handed out densely in first use order, so the index always equals the
        // count before insertion and never skips a slot.
        index = _indices.Count;
        _indices[name] = index;
        // Doubling keeps growth amortised, and 32, 64, 128 and so on always fit the new index
        // because only one name is added at a time.
        if (index >= Values.Length)
        {
            var larger = new double[Values.Length * 2];
            Values.CopyTo(larger, 0);
            // The array is replaced rather than resized in place, so a caller holding the old
            // Values reference after compilation would miss registers added later.
            Values = larger;
        }

        return index;
    }

    public double this[string name]
    {
        // Reading an unknown name through the indexer allocates a register for it as well, rather
        // than only looking it up.
        get => Values[Index(name)];
        set => Values[Index(name)] = value;
    }
}

/// <summary>
/// The machine's shared state. The 100 registers and the megabuffer persist between
/// frames and belong to the running preset rather than to any one equation; reading
/// a register that was never written yields zero, which EEL guarantees.
/// </summary>
public sealed class EelGlobals
{
    /// <summary>The hundred shared registers.</summary>
    public double[] Registers { get; } = new double[100];

    /// <summary>The single shared addressed memory.</summary>
    public EelMemory Megabuf { get; } = new EelMemory();
}

/// <summary>
/// NS-EEL's megabuffers: an address space of doubles read and written by index,
/// sixty four thousand elements at a time. Both MilkDrop 2 buffers share this type.
/// </summary>
public sealed class EelMemory
{
    /// <summary>Sixty four thousand elements in each lazily created page.</summary>
    private const int BlockBits = 16;
    /// <summary>
    /// 1 &lt;&lt; 16 is 65536 elements per page, 512 KiB of doubles once a page is written.
    /// </summary>
    private const int BlockSize = 1 << BlockBits;

    /// <summary>The number of pages; a page that is never written costs no memory.</summary>
    private const int BlockCount = 128;

    /// <summary>The declared size of each megabuffer: 128 blocks of sixty four thousand.</summary>
    public const int Capacity = BlockSize * BlockCount;

    /// <summary>
    /// Pages stay null until their first write, so a read from an untouched page costs nothing and
    /// returns zero.
    /// </summary>
    private readonly double[][] _blocks = new double[BlockCount][];

    /// <summary>The element at an address, zero for an address that was never written.</summary>
    public double Get(double at)
    {
        var index = ToIndex(at);
        if (index < 0)
        {
            return 0;
        }

        // The high bits pick the page and the low 16 bits the slot: address 70000 is page 1, slot
        // 4464.
        var block = _blocks[index >> BlockBits];
        return block is null ? 0 : block[index & (BlockSize - 1)];
    }

    /// <summary>Stores an element, allocating its page on first write, and returns the value.</summary>
    public double Set(double at, double value)
    {
        var index = ToIndex(at);
        if (index >= 0)
        {
            // Writes to dropped addresses are ignored but the value is still returned, so an
            // assignment expression keeps its value.
            var block = _blocks[index >> BlockBits] ??= new double[BlockSize];
            block[index & (BlockSize - 1)] = value;
        }

        return value;
    }

    /// <summary>The whole part of an address; negative or oversized addresses are dropped.</summary>
    private static int ToIndex(double at)
    {
        // The small bias absorbs rounding, so 2.99999 counts as address 3 rather than 2; NaN fails
        // both tests and returns -1.
        var index = Math.Floor(at + 0.0001);
        return index >= 0 && index < Capacity ? (int)index : -1;
    }
}

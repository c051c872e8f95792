using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Lucent.Export;

/// <summary>
/// The compression preset, mapped onto the encoder's knobs: how far the LPC predictor searches, how
/// finely the residual is partitioned for Rice coding, and whether every LPC order is tried.
/// </summary>
public enum FlacCompression
{
    Fast,
    Normal,
    Best
}

/// <summary>
/// A self-contained FLAC encoder that writes a complete stream from interleaved PCM samples.
/// </summary>
/// <remarks>
/// <para>
/// Each frame, for each channel, weighs a constant run, raw samples, a <b>fixed</b> polynomial
/// predictor (orders 0-4) and an <b>LPC</b> one whose coefficients are fitted with the
/// Levinson-Durbin recursion over a windowed autocorrelation, and keeps the smallest. Residuals are
/// Rice-coded per partition, and the partition order that gives the smallest total wins. Stereo
/// material additionally tries the left/side, side/right and mid/side forms and keeps whichever
/// decorrelates best.
/// </para>
/// <para>
/// Purely lossless: the frames decode back to the original samples bit for bit.
/// </para>
/// </remarks>
public sealed class FlacEncoder : IDisposable
{
    // FLAC's common block size; full blocks of this length use the short header code.
    private const int BlockSize = 4096;

    // Frames are coded 32 at a time. Each frame is independent (a fresh predictor, its own residual),
    // so a batch is spread across the cores with Parallel, while the running MD5 and the byte stream
    // stay strictly in frame order.
    private const int BatchBlocks = 32;

    private readonly Stream _output;
    private readonly int _sampleRate;
    private readonly int _channels;
    private readonly int _bits;
    private readonly Settings _settings;
    private readonly long _streamInfoPosition;
    private readonly IncrementalHash _md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);

    // Interleaved samples accumulate here until a full block exists; FLAC needs the block size up
    // front and only the trailing frame may differ.
    private readonly int[] _pending;
    private int _pendingFrames;

    private readonly List<int[]> _batch = [];
    private long _totalFrames;
    private long _frameNumber;
    private int _minFrameBytes = int.MaxValue;
    private int _maxFrameBytes;
    private bool _finished;

    private sealed record Settings(int MaxLpcOrder, int MaxPartitionOrder, bool ExhaustiveOrder);

    public FlacEncoder(Stream output, int sampleRate, int channels, int bitsPerSample,
        FlacCompression compression)
    {
        if (channels is < 1 or > 8) throw new ArgumentOutOfRangeException(nameof(channels), "FLAC holds 1 to 8 channels.");
        if (bitsPerSample is not (16 or 24))
            throw new ArgumentOutOfRangeException(nameof(bitsPerSample), "Only 16- and 24-bit FLAC is written.");

        _output = output;
        _sampleRate = sampleRate;
        _channels = channels;
        _bits = bitsPerSample;

        _settings = compression switch
        {
            FlacCompression.Fast => new Settings(0, 4, false),
            FlacCompression.Normal => new Settings(8, 6, false),
            _ => new Settings(12, 8, true)
        };

        _pending = new int[BlockSize * channels];

        // Stream marker, then STREAMINFO (rewritten with the final counts by Finish), then a
        // 4096-byte PADDING block marked as the last metadata block.
        _output.Write("fLaC"u8);
        // The position is remembered so that Finish can seek back and overwrite STREAMINFO in
        // place. This means the output stream has to be seekable.
        _streamInfoPosition = _output.Position;
        WriteStreamInfo();
        // Type 1 is PADDING. Its 4096 zero bytes follow straight after, so the first frame starts
        // right after them.
        WriteMetadataHeader(true, 1, BlockSize);
        _output.Write(new byte[BlockSize]);
    }

    /// <summary>
    /// Encodes one batch of interleaved samples. Any length is accepted; the remainder that does not
    /// fill a block is held until <see cref="Write"/> is called again or <see cref="Finish"/> ends the
    /// stream.
    /// </summary>
    public void Write(ReadOnlySpan<int> interleaved)
    {
        if (_finished) throw new InvalidOperationException("The FLAC stream is already finished.");

        // Any trailing values that do not make up a whole multi-channel frame are dropped by the
        // integer division.
        int total = interleaved.Length / _channels;
        int offset = 0;
        while (offset < total)
        {
            // Each pass fills the pending block as far as this call allows. For example, with 3000
            // frames pending and 2000 supplied, 1096 complete the block, it is queued, and 904
            // carry over.
            int take = Math.Min(BlockSize - _pendingFrames, total - offset);
            interleaved.Slice(offset * _channels, take * _channels)
                .CopyTo(_pending.AsSpan(_pendingFrames * _channels));
            _pendingFrames += take;
            offset += take;

            if (_pendingFrames == BlockSize)
            {
                // The block is copied out because _pending is reused straight away for the next
                // block.
                QueueBlock(_pending.AsSpan(0, BlockSize * _channels).ToArray());
                _pendingFrames = 0;
            }
        }
    }

    /// <summary>
    /// Encodes any remainder as the final, shorter frame and writes the completed STREAMINFO block
    /// back to its reserved position. Safe to call once; the encoder cannot accept more after it.
    /// </summary>
    public void Finish()
    {
        // A second call returns early, so it does not seek back and rewrite STREAMINFO again.
        if (_finished) return;

        if (_pendingFrames > 0)
        {
            QueueBlock(_pending.AsSpan(0, _pendingFrames * _channels).ToArray());
            _pendingFrames = 0;
        }

        // The tail must be flushed before _finished is set and before STREAMINFO is rewritten. The
        // frame counts, frame sizes and MD5 are only final after this flush.
        FlushBatch();
        // _finished has to be true before WriteStreamInfo, because that flag makes it emit the
        // real MD5 instead of zeros.
        _finished = true;

        long end = _output.Position;
        _output.Position = _streamInfoPosition;
        WriteStreamInfo();
        // The position is restored to the end, so the stream is left positioned after the last
        // frame.
        _output.Position = end;
        _output.Flush();
    }

    public void Dispose() => _md5.Dispose();

    #region Batching

    private void QueueBlock(int[] interleaved)
    {
        _batch.Add(interleaved);
        if (_batch.Count == BatchBlocks) FlushBatch();
    }

    private void FlushBatch()
    {
        if (_batch.Count == 0) return;

        var blocks = _batch.ToArray();
        _batch.Clear();

        var encoded = new byte[blocks.Length][];
        long firstNumber = _frameNumber;
        // Frame numbers are assigned before the parallel pass from the running counter. Each task
        // writes only its own slot of encoded, so the results come back in frame order whichever
        // thread finishes first.
        Parallel.For(0, blocks.Length, i => encoded[i] = EncodeFrame(blocks[i], firstNumber + i));

        // Checksummed and written in order, on one thread: MD5 is a running digest and the frames are
        // a byte stream, so neither can be done out of turn. This loop is cheap next to the analysis.
        int width = _bits / 8;
        // The MD5 covers the original samples as little-endian bytes of the stream's width: 16-bit
        // gives 2 bytes and 24-bit gives 3. It sees them in frame order, because the digest is
        // cumulative.
        foreach (var (block, frame) in blocks.Zip(encoded))
        {
            var le = new byte[block.Length * width];
            for (int i = 0; i < block.Length; i++)
            {
                int value = block[i];
                // value >> 8*k keeps the sign bits, but the byte cast takes only the low eight, so
                // -1 at 16 bits gives FF FF.
                for (int k = 0; k < width; k++) le[i * width + k] = (byte)(value >> 8 * k);
            }

            _md5.AppendData(le);
            _output.Write(frame);
            _totalFrames += block.Length / _channels;
            _minFrameBytes = Math.Min(_minFrameBytes, frame.Length);
            _maxFrameBytes = Math.Max(_maxFrameBytes, frame.Length);
        }

        // The frame number advances only after the whole batch has been written. The lambda above
        // therefore saw the number of the first frame of this batch.
        _frameNumber += blocks.Length;
    }

    #endregion

    #region Metadata

    private void WriteMetadataHeader(bool last, int type, int length)
    {
        _output.WriteByte((byte)((last ? 0x80 : 0) | type));
        _output.WriteByte((byte)(length >> 16));
        _output.WriteByte((byte)(length >> 8));
        _output.WriteByte((byte)length);
    }

    private void WriteStreamInfo()
    {
        WriteMetadataHeader(false, 0, 34);

        var body = new BitWriter(34);
        body.Write(BlockSize, 16);                       // minimum block size
        body.Write(BlockSize, 16);                       // maximum block size
        // While no frame has been written, _minFrameBytes still holds int.MaxValue, so zero is
        // written instead.
        body.Write(_maxFrameBytes == 0 ? 0 : _minFrameBytes, 24);
        body.Write(_maxFrameBytes, 24);
        body.Write(_sampleRate, 20);
        body.Write(_channels - 1, 3);
        body.Write(_bits - 1, 5);
        // The 36-bit total sample count is split into its top 4 bits and its low 32 bits.
        body.Write(_totalFrames >> 32, 4);
        body.Write(_totalFrames & 0xFFFF_FFFFL, 32);
        // The digest is only read once finished. The placeholder written by the constructor
        // carries zeros here.
        foreach (byte b in _finished ? _md5.GetCurrentHash() : new byte[16]) body.Write(b, 8);

        _output.Write(body.ToArray());
    }

    #endregion

    #region Frames

    private byte[] EncodeFrame(int[] interleaved, long frameNumber)
    {
        int blockSize = interleaved.Length / _channels;

        var raw = new long[_channels][];
        for (int ch = 0; ch < _channels; ch++)
        {
            raw[ch] = new long[blockSize];
            for (int i = 0; i < blockSize; i++) raw[ch][i] = interleaved[i * _channels + ch];
        }

        // Stereo streams are usually strongly correlated (music has a spatial centre), and coding the
        // difference or the mid/side pair is far cheaper than coding the two channels alone. Try the
        // plain pair and the three shared-channel forms, keeping whichever yields the smallest frame.
        int channelAssignment;
        Subframe[] frameChannels;

        if (_channels == 2)
        {
            var left = raw[0];
            var right = raw[1];
            var mid = new long[blockSize];
            var side = new long[blockSize];

            for (int i = 0; i < blockSize; i++)
            {
                // The shift floors the sum, so mid loses the low bit of left+right. For example,
                // L=5 and R=2 give mid 3 and side 3. Decoders recover that lost bit from the low
                // bit of side, which has the same parity.
                mid[i] = (left[i] + right[i]) >> 1;
                side[i] = left[i] - right[i];
            }

            var candidates = new[]
            {
                PlanSubframe(left, _bits),
                PlanSubframe(right, _bits),
                PlanSubframe(mid, _bits),
                PlanSubframe(side, _bits + 1),
            };

            // 1 independent L/R, 8 left/side (the difference is carried in the wider channel),
            // 9 side/right, 10 mid/side.
            (int assignment, int first, int second) = new (int assignment, int first, int second)[]
            {
                (1, 0, 1), (8, 0, 3), (9, 3, 1), (10, 2, 3)
            }.MinBy(o => candidates[o.first].Bits + candidates[o.second].Bits);

            channelAssignment = assignment;
            frameChannels = [candidates[first], candidates[second]];
        }
        else
        {
            // For a channel count c, the assignment code c-1 means c independent channels.
            channelAssignment = _channels - 1;
            frameChannels = raw.Select(data => PlanSubframe(data, _bits)).ToArray();
        }

        var writer = new BitWriter(blockSize * _channels * 3 + 64);

        // ---- Frame header ----
        writer.Write(0b11111111111110, 14);           // sync
        writer.Write(0, 1);                           // reserved
        writer.Write(0, 1);                           // fixed blocksize: the number is the frame index

        // 0b1100 is the header code for 256·2^(12-8) = 4096 samples. Any other length falls back
        // to the explicit 16-bit count.
        int blockCode = blockSize == BlockSize ? 0b1100 : 0b0111;
        writer.Write(blockCode, 4);                   // 0b0111 means "16-bit count follows", used only for the tail

        writer.Write(SampleRateCode(_sampleRate), 4);
        writer.Write(channelAssignment, 4);
        // 0b100 codes 16 bits per sample and 0b110 codes 24 bits, the only two depths the
        // constructor allows.
        writer.Write(_bits == 16 ? 0b100 : 0b110, 3);

        writer.Write(0, 1);                           // reserved

        WriteUtf8Number(writer, frameNumber);

        if (blockCode == 0b0111) writer.Write(blockSize - 1, 16);

        // The CRC-8 covers every header byte up to this point, including the frame number and the
        // optional block count. This snapshot must be taken before the CRC byte itself is written.
        byte[] header = writer.ToArray();
        writer.Write(Crc8(header), 8);

        foreach (var subframe in frameChannels) WriteSubframe(writer, subframe);

        writer.AlignToByte();
        byte[] body = writer.ToArray();
        // The CRC-16 covers the whole frame, from the header through the padded subframes. The CRC
        // is appended big-endian after that.
        ushort crc = Crc16(body);

        var withCrc = new byte[body.Length + 2];
        body.CopyTo(withCrc, 0);
        withCrc[^2] = (byte)(crc >> 8);
        withCrc[^1] = (byte)crc;
        return withCrc;
    }

    private static int SampleRateCode(int rate) => rate switch
    {
        44100 => 0b1001,
        88200 => 0b0001,
        176400 => 0b0010,
        192000 => 0b0011,
        8000 => 0b0100,
        16000 => 0b0101,
        22050 => 0b0110,
        24000 => 0b0111,
        32000 => 0b1000,
        48000 => 0b1010,
        96000 => 0b1011,
        _ => 0b0000 // "take the rate from STREAMINFO", which the container always provides
    };

    /// <summary>
    /// FLAC's own variable-length integer: 6 payload bits in each continuation byte, with a byte count
    /// announced by the leading ones. Frame numbers reach 31 bits, the six-byte form.
    /// </summary>
    private static void WriteUtf8Number(BitWriter writer, long value)
    {
        if (value < 0x80)
        {
            writer.Write(value, 8);
            return;
        }

        // An (n+1)-byte code carries 6 - n payload bits in the lead byte and six in each of the n
        // continuation bytes: 11/16/21/26/31 bits for the five forms.
        int n = value < (1L << 11) ? 1
            : value < (1L << 16) ? 2
            : value < (1L << 21) ? 3
            : value < (1L << 26) ? 4
            : 5;

        int payload = 6 - n;
        // For example, 2048 needs 12 bits, so n = 2. The lead byte is 0xE0 with 4 payload bits
        // (here 0), and the continuation bytes are 0xA0 and 0x80.
        int lead = ((0xFF << (7 - n)) & 0xFF) | (int)((value >> (6 * n)) & ((1 << payload) - 1));
        writer.Write(lead, 8);

        // Continuation bytes go most significant first, each one tagged 10xxxxxx.
        for (int i = n - 1; i >= 0; i--)
            writer.Write(0x80 | (int)((value >> (6 * i)) & 0x3F), 8);
    }

    #endregion

    #region Subframes

    private enum SubframeKind { Constant, Verbatim, Fixed, Lpc }

    private sealed record Subframe(SubframeKind Kind, long[] Samples, int SampleBits, long Bits)
    {
        public int Order { get; init; }

        // LPC only.
        public int Precision { get; init; }
        public int Shift { get; init; }
        public int[] Coefficients { get; init; } = [];

        public ResidualPlan? Residual { get; init; }
    }

    private Subframe PlanSubframe(long[] samples, int bits)
    {
        int n = samples.Length;

        // A run that is already constant is the cheapest possible answer: one value and a tag.
        if (samples.All(s => s == samples[0]))
            return new Subframe(SubframeKind.Constant, samples, bits, 8 + bits);

        // The fallback the format always offers: raw samples. No decoder that accepted the frame
        // header can get this wrong, so it bounds the worst case at roughly the uncompressed size.
        var best = new Subframe(SubframeKind.Verbatim, samples, bits, 8L + n * bits);

        // Fixed polynomial predictors. Orders above the count of samples have no history, and FLAC
        // caps fixed orders at 4.
        int fixedOrder = 0;
        long[] fixedResidual = FixedResidual(samples, 0);
        long fixedBits = AbsSum(fixedResidual, 0);

        for (int order = 1; order <= Math.Min(4, n - 1); order++)
        {
            var residual = FixedResidual(samples, order);
            long absSum = AbsSum(residual, order);
            if (absSum < fixedBits)
            {
                fixedOrder = order;
                fixedResidual = residual;
                fixedBits = absSum;
            }
        }

        if (Fits(fixedResidual, fixedOrder))
        {
            var plan = PlanResidual(fixedResidual, fixedOrder, n);
            // The cost is the 8-bit subframe header, plus the warm-up samples stored verbatim,
            // plus the residual.
            long fixedTotal = 8L + fixedOrder * (long)bits + plan.Bits;
            if (fixedTotal < best.Bits)
                best = new Subframe(SubframeKind.Fixed, samples, bits, fixedTotal)
                { Order = fixedOrder, Residual = plan };
        }

        // LPC, only on blocks longer than 32 samples. An order whose residual would not fit the
        // residual coder is dropped outright rather than risk a frame it could not write.
        if (_settings.MaxLpcOrder > 0 && n > 32)
        {
            foreach (var (order, precision, shift, coefficients) in LpcCandidates(samples, bits))
            {
                var residual = LpcResidual(samples, coefficients, shift, order);
                if (!Fits(residual, order)) continue;

                var plan = PlanResidual(residual, order, n);
                long total = 8L + order * (long)bits +
                             4 + 5 + order * (long)precision + plan.Bits;

                if (total < best.Bits)
                    best = new Subframe(SubframeKind.Lpc, samples, bits, total)
                    {
                        Order = order,
                        Precision = precision,
                        Shift = shift,
                        Coefficients = coefficients,
                        Residual = plan
                    };
            }
        }

        return best;
    }

    private static void WriteSubframe(BitWriter writer, Subframe subframe)
    {
        var samples = subframe.Samples;
        int sampleBits = subframe.SampleBits;

        switch (subframe.Kind)
        {
            case SubframeKind.Constant:
                writer.Write(0b000000, 8);
                writer.WriteSigned(samples[0], sampleBits);
                return;

            case SubframeKind.Verbatim:
                writer.Write(0b00000010, 8);
                foreach (long s in samples) writer.WriteSigned(s, sampleBits);
                return;

            case SubframeKind.Fixed:
                writer.Write(0b0001000 | subframe.Order, 7);
                break;

            default:
                writer.Write(0b0100000 | (subframe.Order - 1), 7);
                break;
        }

        writer.Write(0, 1);                           // no wasted bits, in either form

        for (int i = 0; i < subframe.Order; i++) writer.WriteSigned(samples[i], sampleBits);

        if (subframe.Kind == SubframeKind.Lpc)
        {
            writer.Write(subframe.Precision - 1, 4);
            writer.WriteSigned(subframe.Shift, 5);
            foreach (int q in subframe.Coefficients) writer.WriteSigned(q, subframe.Precision);
        }

        WriteResidual(writer, subframe.Residual!, subframe.Order, samples.Length);
    }

    #endregion

    #region Prediction

    /// <summary>
    /// Whether every residual past the warm-up samples fits the 32-bit range the residual coder handles.
    /// </summary>
    private static bool Fits(long[] residual, int order)
    {
        // A residual outside that range could not be written at all.
        for (int i = order; i < residual.Length; i++)
            if (residual[i] is > int.MaxValue or <= int.MinValue) return false;

        return true;
    }

    private static long AbsSum(long[] values, int from)
    {
        long sum = 0;
        for (int i = from; i < values.Length; i++) sum += Math.Abs(values[i]);
        return sum;
    }

    /// <summary>
    /// Fixed polynomial predictors are exact finite differences; written out rather than looped so
    /// the per-order work stays obvious.
    /// </summary>
    private static long[] FixedResidual(long[] x, int order)
    {
        var e = new long[x.Length];
        for (int i = order; i < x.Length; i++)
        {
            e[i] = order switch
            {
                0 => x[i],
                1 => x[i] - x[i - 1],
                2 => x[i] - 2 * x[i - 1] + x[i - 2],
                3 => x[i] - 3 * x[i - 1] + 3 * x[i - 2] - x[i - 3],
                _ => x[i] - 4 * x[i - 1] + 6 * x[i - 2] - 4 * x[i - 3] + x[i - 4]
            };
        }
        return e;
    }

    #endregion

    #region LPC

    /// <summary>
    /// Fits LPC coefficients for every plausible order in one pass. The Levinson-Durbin recursion
    /// produces the coefficients of order p from those of order p-1, so all orders up to the cap fall
    /// out of a single descent — and each one also yields the prediction-error variance, which tells
    /// us how well that order explains the signal, so most orders never get coded at all.
    /// </summary>
    private IEnumerable<(int order, int precision, int shift, int[] coefficients)>
        LpcCandidates(long[] samples, int bits)
    {
        int n = samples.Length;
        int maxOrder = Math.Min(_settings.MaxLpcOrder, n - 1);

        // A Hann-tapered window before autocorrelation is what keeps the Toeplitz system
        // well-conditioned; without it a signal with a long zero tail yields singular matrices.
        var windowed = new double[n];
        // The taper covers a quarter of the block at each end. For n = 4096, samples 0..1023 and
        // 3072..4095 are weighted down, and the middle half keeps a weight of 1.
        int edge = n / 4;
        for (int i = 0; i < n; i++)
        {
            double w = 1.0;
            if (i < edge) w = 0.5 - 0.5 * Math.Cos(Math.PI * i / edge);
            else if (i >= n - edge) w = 0.5 - 0.5 * Math.Cos(Math.PI * (n - 1 - i) / edge);
            windowed[i] = samples[i] * w;
        }

        var r = new double[maxOrder + 1];
        for (int lag = 0; lag <= maxOrder; lag++)
        {
            double sum = 0;
            for (int i = lag; i < n; i++) sum += windowed[i] * windowed[i - lag];
            r[lag] = sum;
        }

        // A zero-energy window has no usable autocorrelation, so no LPC candidates are produced.
        if (r[0] <= 0) yield break;

        // Standard Levinson-Durbin. After each order we record both the coefficient set and the
        // prediction-error variance, since the coding cost per sample is roughly log2(variance) and
        // we want to compare different orders on that basis.
        var coefficients = new double[maxOrder + 1][];
        var variance = new double[maxOrder + 1];

        // The tiny lift on r[0] keeps the error from reaching exactly zero on perfectly
        // predictable input, which would otherwise cause a division by zero in the next order.
        double error = r[0] * (1 + 1e-9);
        double[] a = new double[maxOrder + 1], next;
        int reached = 0;

        for (int order = 1; order <= maxOrder; order++)
        {
            double acc = r[order];
            for (int i = 1; i < order; i++) acc -= a[i] * r[order - i];
            double reflection = acc / error;

            next = (double[])a.Clone();
            next[order] = reflection;
            for (int i = 1; i < order; i++) next[i] = a[i] - reflection * a[order - i];
            a = next;

            error *= 1 - reflection * reflection;

            // a[0] is unused (sums run i = 1..order), so the order-p prediction taps are a[1..p].
            coefficients[order] = a[1..(order + 1)];
            variance[order] = Math.Max(error, 1e-12);
            reached = order;

            // Once the error is exhausted, the higher orders are not computed. reached then limits
            // which orders are offered.
            if (error <= 0) break;
        }

        // At 24 bits, wider coefficients (14 bits instead of 12) are used to match the larger
        // sample range.
        int precision = bits > 17 ? 14 : 12;

        // Choosing the optimal order properly is expensive: every tap changes every residual, so a
        // proper search re-derives the whole cost at each order. Bits per sample fall fast and then
        // flatten while the coefficient overhead keeps climbing, so the curve has a knee. Outside the
        // exhaustive preset, keep only the order whose estimated cost
        //     cost(p) = (n - p) * max(0, 0.5 * log2(var(p) / n) + 1)  +  p * (precision + bits)
        // comes out lowest; the exact coded sizes then decide whether it beats the fixed predictor.
        IEnumerable<int> orders;
        if (_settings.ExhaustiveOrder)
        {
            orders = Enumerable.Range(1, reached);
        }
        else
        {
            int knee = 1;
            double bestCost = double.MaxValue;
            for (int p = 1; p <= reached; p++)
            {
                double predictionGain = Math.Max(0, 0.5 * Math.Log2(variance[p] / n) + 1);
                double cost = predictionGain * (n - p) + p * (precision + bits);
                if (cost < bestCost) { bestCost = cost; knee = p; }
            }

            orders = reached > 0 ? [knee] : [];
        }

        foreach (int order in orders)
        {
            // A set that cannot be quantised, whether all zero or not finite, is skipped rather
            // than coded.
            var quantised = Quantize(coefficients[order], precision, out int shift);
            if (quantised != null)
                yield return (order, precision, shift, quantised);
        }
    }

    /// <summary>
    /// Converts real-valued LPC taps to the integers FLAC codes, scaled by a power of two so each
    /// number has as many bits as "precision" allows before its taps get clipped.
    /// </summary>
    private static int[]? Quantize(double[] coefficients, int precision, out int shift)
    {
        double peak = coefficients.Max(Math.Abs);
        shift = 0;
        if (peak <= 0 || double.IsNaN(peak) || double.IsInfinity(peak)) return null;

        // Spend every affordable bit on precision while keeping the largest tap representable:
        // shift is however little right-shifting the peak needs.
        int peakBits = (int)Math.Floor(Math.Log2(peak)) + 1;
        // For example, with precision 12 and peak 1.8, peakBits is 1 and shift is 10. That tap
        // becomes about 1843, well inside ±2047.
        shift = Math.Clamp(precision - 1 - peakBits, 0, 15);

        int ceiling = (1 << (precision - 1)) - 1;
        var quantised = new int[coefficients.Length];

        // Error feedback: the rounding error of one tap is added to the next, so the integers track
        // the real filter rather than drifting by up to half a step per tap.
        double error = 0;
        for (int i = 0; i < coefficients.Length; i++)
        {
            error += coefficients[i] * (1 << shift);
            // Taps beyond the signed precision range are clamped to it. The error carried forward
            // absorbs the difference.
            int q = (int)Math.Clamp(Math.Round(error), -ceiling - 1, ceiling);
            quantised[i] = q;
            error -= q;
        }

        return quantised;
    }

    /// <summary>
    /// LPC prediction uses the *original* preceding samples (the filter sees no residual history),
    /// which is exactly why it decodes with no error feedback and is bit-exact.
    /// </summary>
    private static long[] LpcResidual(long[] x, int[] q, int shift, int order)
    {
        var e = new long[x.Length];
        for (int i = order; i < x.Length; i++)
        {
            long prediction = 0;
            for (int j = 0; j < order; j++) prediction += q[j] * x[i - j - 1];
            // The shift is arithmetic, so negative predictions round toward negative infinity,
            // just as a decoder computes them.
            e[i] = x[i] - (prediction >> shift);
        }
        return e;
    }

    #endregion

    #region Residual coding

    private sealed record ResidualPlan(ulong[] Folded, int PartitionOrder, int[] Parameters, long Bits);

    /// <summary>
    /// Codes the residual with Rice partitions. Each of 2^p partitions gets its own parameter, which
    /// lets a region with larger values buy itself a coarser divisor without paying for that
    /// everywhere; the partition order is chosen by costing all of them and keeping the cheapest.
    /// </summary>
    private ResidualPlan PlanResidual(long[] residual, int predictorOrder, int n)
    {
        // FLAC's zigzag fold: 0, -1, 1, -2, 2 ... maps to 0, 1, 2, 3, 4. Rice coding assumes small
        // numbers are common, which holds for residuals centred on zero but would punish negatives.
        var folded = new ulong[n];
        for (int i = predictorOrder; i < n; i++)
        {
            long r = residual[i];
            // For example, -3 becomes (-6) ^ (-1) = 5, and 3 becomes 6.
            folded[i] = (ulong)((r << 1) ^ (r >> 63));
        }

        // The deepest order that divides the block evenly and still leaves the first partition more
        // samples than the predictor's warm-up.
        int maxOrder = 0;
        // For example, n = 4096 with a cap of 6 gives 64 partitions of 64 samples. A tail of 100
        // samples stops at order 2, giving 4 partitions of 25, because 100 is not divisible by 8.
        while (maxOrder < _settings.MaxPartitionOrder
               && n % (1 << (maxOrder + 1)) == 0
               && n >> (maxOrder + 1) > predictorOrder) maxOrder++;

        int leafCount = 1 << maxOrder;

        // Partition sums at the deepest order, then folded upward: one pass serves every order, since
        // a shallower partition is just the concatenation of two deeper ones.
        var sums = new ulong[leafCount];
        int leafLength = n >> maxOrder;
        for (int p = 0; p < leafCount; p++)
        {
            ulong sum = 0;
            // The first partition skips the warm-up samples, which are stored verbatim and never
            // Rice-coded.
            int from = Math.Max(p * leafLength, predictorOrder);
            int to = (p + 1) * leafLength;
            for (int i = from; i < to; i++) sum += folded[i];
            sums[p] = sum;
        }

        ResidualPlan? best = null;

        for (int order = maxOrder; order >= 0; order--)
        {
            int partitions = 1 << order;
            var parameters = new int[partitions];
            long bits = 4 + 2;      // method + partition order fields

            for (int p = 0; p < partitions; p++)
            {
                // The count matches the sum above: only the first partition is shortened by the
                // warm-up.
                int count = (n >> order) - (p == 0 ? predictorOrder : 0);
                var (k, cost) = BestParameter(sums[p], count);
                parameters[p] = k;
                bits += cost;
            }

            // A parameter above 14 needs the method with 5-bit parameter fields; account for whichever
            // method this partitioning actually uses.
            bool escape = parameters.Any(k => k > 14);
            bits += partitions * (escape ? 5 : 4);

            if (best == null || bits < best.Bits)
                best = new ResidualPlan(folded, order, parameters, bits);

            // Halve by summing adjacent partitions, for the next (shallower) order down.
            if (order > 0)
                for (int i = 0; i < partitions / 2; i++)
                    sums[i] = sums[2 * i] + sums[2 * i + 1];
        }

        return best!;
    }

    /// <summary>
    /// The Rice divisor that minimises total bits for a partition with the given value sum and count.
    /// Cost of Rice(k): for each value, k remainder bits plus (value >> k) unary bits, which reduces
    /// to sum/2^k + count*(k+1). The candidate is taken from the sum's own mean and checked against
    /// its neighbours rather than scanning all 31.
    /// </summary>
    private static (int k, long bits) BestParameter(ulong sum, int count)
    {
        if (count <= 0) return (0, 0);

        int best = 0;
        long bestBits = long.MaxValue;

        double mean = (double)sum / count;
        // Here is a worked example: with sum 1000 and count 100 the mean is 10, so the centre is
        // 3. The costs are 550 for k=2, 525 for k=3 and 562 for k=4, so k=3 is chosen.
        int centre = mean < 1 ? 0 : (int)Math.Log2(mean);

        for (int k = Math.Max(0, centre - 1); k <= Math.Min(30, centre + 1); k++)
        {
            long cost = (long)count * (k + 1) + (long)(sum >> k);
            if (cost < bestBits) { bestBits = cost; best = k; }
        }

        return (best, bestBits);
    }

    private static void WriteResidual(BitWriter writer, ResidualPlan plan, int predictorOrder, int n)
    {
        bool escape = plan.Parameters.Any(k => k > 14);

        // Method 0 uses 4-bit Rice parameters and method 1 uses 5-bit ones. This choice must match
        // the one PlanResidual costed.
        writer.Write(escape ? 1 : 0, 2);
        writer.Write(plan.PartitionOrder, 4);

        int leaf = n >> plan.PartitionOrder;
        for (int p = 0; p < plan.Parameters.Length; p++)
        {
            int k = plan.Parameters[p];
            writer.Write(k, escape ? 5 : 4);

            // Partition 0 starts after the warm-up samples, the same boundary PlanResidual used.
            int from = p == 0 ? predictorOrder : p * leaf;
            int to = (p + 1) * leaf;
            for (int i = from; i < to; i++) writer.WriteRice(plan.Folded[i], k);
        }
    }

    #endregion

    #region CRCs

    private static byte Crc8(byte[] data)
    {
        int crc = 0;
        foreach (byte b in data)
        {
            crc ^= b;
            // This is the FLAC header CRC-8, with polynomial x^8+x^2+x+1 (0x07) and a zero initial
            // value.
            for (int i = 0; i < 8; i++) crc = (crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1;
            crc &= 0xFF;
        }
        return (byte)crc;
    }

    private static ushort Crc16(byte[] data)
    {
        int crc = 0;
        foreach (byte b in data)
        {
            crc ^= b << 8;
            // This is the FLAC frame CRC-16, with polynomial 0x8005, a zero initial value and no
            // reflection.
            for (int i = 0; i < 8; i++) crc = (crc & 0x8000) != 0 ? (crc << 1) ^ 0x8005 : crc << 1;
            crc &= 0xFFFF;
        }
        return (ushort)crc;
    }

    #endregion

    /// <summary>
    /// MSB-first bit packer; FLAC is big-endian within the stream.
    /// </summary>
    private sealed class BitWriter
    {
        private byte[] _buffer;
        private int _bytes;
        private ulong _accumulator;
        private int _pendingBits;

        public BitWriter(int capacityBytes) => _buffer = new byte[Math.Max(16, capacityBytes)];

        public void Write(long value, int bits)
        {
            // Fields wider than 32 bits go out in two passes, the high part first.
            if (bits > 32) { Write(value >> 32, bits - 32); bits = 32; }
            if (bits == 0) return;

            // The accumulator only ever holds fewer than 8 pending bits before this shift, so
            // writes of up to 32 bits fit in 64 bits.
            _accumulator = (_accumulator << bits) | ((ulong)value & ((1UL << bits) - 1));
            _pendingBits += bits;

            while (_pendingBits >= 8)
            {
                _pendingBits -= 8;
                Emit((byte)(_accumulator >> _pendingBits));
            }
        }

        /// <summary>
        /// The value is masked to its two's-complement low bits. A decoder sign-extends from the
        /// top bit of the field.
        /// </summary>
        public void WriteSigned(long value, int bits) => Write(value & ((1L << bits) - 1), bits);

        public void WriteRice(ulong value, int k)
        {
            // The unary part rides along with the remainder in one write where it fits. A value whose
            // quotient is ≥ 32 unary bits is flushed first: the combined write would be too wide, and
            // such streaks are rare once the partitions are tuned to their region.
            ulong high = value >> k;
            // Each chunk of 32 zero unary bits is written whole, leaving a final write of at most
            // 32 bits including the stop bit.
            for (; high >= 32; high -= 32) Write(0, 32);

            // The quotient goes out in unary as zeros ending in a single 1 bit.
            Write(1, (int)high + 1);
            if (k > 0) Write((long)value & ((1L << k) - 1), k);
        }

        public void AlignToByte()
        {
            if (_pendingBits > 0) Write(0, 8 - _pendingBits);
        }

        public byte[] ToArray()
        {
            var output = new byte[_bytes + (_pendingBits > 0 ? 1 : 0)];
            Array.Copy(_buffer, output, _bytes);
            // Any bits still pending are left-aligned into the final byte and padded with zeros.
            if (_pendingBits > 0) output[^1] = (byte)(_accumulator << (8 - _pendingBits));
            return output;
        }

        private void Emit(byte value)
        {
            // The buffer doubles when full, so the initial capacity is only a hint.
            if (_bytes == _buffer.Length) Array.Resize(ref _buffer, _buffer.Length * 2);
            _buffer[_bytes++] = value;
        }
    }
}

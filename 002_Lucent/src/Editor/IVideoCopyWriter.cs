/*
 * A disposable sink for pixel frames and audio bytes, each placed by a frame or sample index and
 * ended by Finish.
 */
namespace Lucent.Editor;

public interface IVideoCopyWriter : IDisposable
{
    string EncoderNote { get; }

    void WriteVideo(nint pixels, int stride, long frame);
    void WriteAudio(byte[] samples, int length, long firstSample);
    void Finish();
}

/*
 * Three option enums: a still-image format, a copy output format and a quality level.
 */
namespace Lucent.Editor;

public enum FrameImageFormat { Png, Jpeg }

public enum VideoCopyFormat { H264, Hevc, Mp3, Flac, Wav }

public enum VideoCopyQuality { High, Medium, Small }

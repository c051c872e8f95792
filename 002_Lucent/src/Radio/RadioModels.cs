namespace Lucent.Radio;

public enum RadioCodec { Mp3, Aac }

public enum RadioSort { Popular, Votes, Trending, Name, Bitrate }

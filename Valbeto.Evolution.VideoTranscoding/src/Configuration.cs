namespace Valbeto.Evolution.VideoTranscoding
{
    /// <summary>
    /// Container class for configuration values
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// Video dimensions and bitrate
        /// </summary>
        public int MaxWidth { get; set; }

        public int MaxHeight { get; set; }

        /// <summary>
        /// Passed to the encoder by the video transcoders.
        /// </summary>
        public int MaxVideoBitrate { get; set; }

        public int Threads { get; set; }

        /// <summary>
        /// Audio bitrates
        /// </summary>
        public int MaxAudioBitrate { get; set; }

        /// <summary>
        /// Whether audio output is two-channel.
        /// </summary>
        public bool Stereo { get; set; }

        /// <summary>
        /// Image generation
        /// </summary>
        public int PosterSecond { get; set; }

        /// <summary>
        /// Transcoding timeout
        /// </summary>
        public int TranscodingTimeout { get; set; }

        /// <summary>
        /// Whether to render the basic viewer when the video is still queued for transcoding
        /// </summary>
        public bool ShowBasicViewerWhileQueued { get; set; }

        /// <summary>
        /// Whether webM is available
        /// </summary>
        public bool SupportWebM { get; set; }

        /// <summary>
        /// Whether MP4 is available
        /// </summary>
        public bool SupportMp4 { get; set; }

        /// <summary>
        /// Overrides the priority of transcoding
        /// </summary>
        public int OrderNumber { get; set; }
    }
}

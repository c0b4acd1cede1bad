namespace Welvanix.DisplayLink.Video.Interfaces.Matrox
{
    using System;

    /// <summary>
    /// Live video from a frame grabber: board probe, start, channel switch, signal check, stop and
    /// shutdown.
    /// </summary>
    public interface IMatrox
    {
        /// <summary>Stops the grab, switches to the channel (0 to 3) and resumes grabbing.</summary>
        void ChangeLiveVideoChannel(int channel);

        /// <summary>True when a supported board and DirectX are present.</summary>
        bool IsMatroxInstalled();

        /// <summary>True when the channel (0 to 3) has a video source connected.</summary>
        bool LiveVidInputPresent(int channel);

        /// <summary>Frees this instance's resources, and the shared ones once no digitizer is left.</summary>
        void Shutdown();

        /// <summary>Grabs the channel (0 to 3) into both windows at the given display size.</summary>
        void StartLiveVideo(int channelNumber, int width, int height, IntPtr outputHandle, IntPtr previewHandle);

        /// <summary>Stops grabbing and takes the video off the windows.</summary>
        void StopLiveVideo();
    }
}

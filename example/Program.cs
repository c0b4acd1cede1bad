namespace Welvanix.DisplayLink.Video.Example
{
    using System;
    using Interfaces.Matrox;
    using Matrox32;

    /// <summary>
    /// Shows live video of channel 0, checks each channel for a signal, then switches to channel 2.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            IMatrox matrox = new Matrox();
            Console.WriteLine("Board installed: {0}", matrox.IsMatroxInstalled());

            // Window handles of the caller's output and preview windows.
            matrox.StartLiveVideo(0, 640, 480, (IntPtr)1, (IntPtr)2);
            for (var channel = 0; channel < 4; channel++)
            {
                Console.WriteLine("Channel {0} has a signal: {1}", channel, matrox.LiveVidInputPresent(channel));
            }

            matrox.ChangeLiveVideoChannel(2);
            matrox.StopLiveVideo();
            matrox.Shutdown();
        }
    }
}

// MIL and Matrox keep static state, so no two tests may run at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Welvanix.DisplayLink.Video.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using global::Matrox.MatroxImagingLibrary;
    using Interfaces.Matrox;
    using Matrox32;
    using Xunit;

    /// <summary>
    /// Each job of Matrox on the MIL stand-in; channels 0 and 2 have a source (0x40 and 0x08
    /// frames), 1 and 3 none.
    /// </summary>
    public sealed class MatroxTests : IDisposable
    {
        private static readonly IntPtr Output = (IntPtr)1;
        private static readonly IntPtr Preview = (IntPtr)2;
        private readonly List<IMatrox> running = new List<IMatrox>();

        public void Dispose()
        {
            ShutdownRunning();
            Environment.SetEnvironmentVariable("MIL_SYSTEM", null);
            Environment.SetEnvironmentVariable("MIL_DIRECTX", null);
        }

        private void ShutdownRunning()
        {
            running.ForEach(matrox => matrox.Shutdown());
            running.Clear();
        }

        private IMatrox Start(int channel)
        {
            IMatrox matrox = new Matrox();
            matrox.StartLiveVideo(channel, 320, 240, Output, Preview);
            running.Add(matrox);
            return matrox;
        }

        private static void AssertWindowsShow(byte level)
        {
            var frame = Enumerable.Repeat(level, 3 * 320 * 240).ToArray();
            Assert.Equal(frame, MIL.WindowShows(Output));
            Assert.Equal(frame, MIL.WindowShows(Preview));
        }

        [Fact]
        public void InstalledOnlyWithMorphisOrOrionHdAndDirectXTen()
        {
            IMatrox matrox = new Matrox();
            Assert.True(matrox.IsMatroxInstalled());
            Environment.SetEnvironmentVariable("MIL_SYSTEM", "M_SYSTEM_NONE");
            Assert.False(matrox.IsMatroxInstalled());
            Environment.SetEnvironmentVariable("MIL_SYSTEM", "M_SYSTEM_ORION_HD");
            Assert.True(matrox.IsMatroxInstalled());
            Environment.SetEnvironmentVariable("MIL_DIRECTX", "9");
            Assert.False(matrox.IsMatroxInstalled());
        }

        [Fact]
        public void StartShowsTheChannelInBothWindowsAtDisplaySize()
        {
            Start(0);
            AssertWindowsShow(0x40);
        }

        [Fact]
        public void ChangeChannelWhileGrabbingRestartsOnTheNewChannelOnce()
        {
            var matrox = Start(0);
            var stdout = Console.Out;
            var printed = new StringWriter();
            Console.SetOut(printed);
            matrox.ChangeLiveVideoChannel(2);
            matrox.ChangeLiveVideoChannel(2);
            Console.SetOut(stdout);
            Assert.Equal("Changing to channel 2" + Environment.NewLine, printed.ToString());
            AssertWindowsShow(0x08);
        }

        [Fact]
        public void InputPresentOnlyForChannelsWithASource()
        {
            var matrox = Start(0);
            Assert.True(matrox.LiveVidInputPresent(2));
            Assert.False(matrox.LiveVidInputPresent(1));
        }

        [Fact]
        public void StopClearsTheWindowsAndALaterStartShowsVideoAgain()
        {
            var matrox = Start(0);
            new Matrox().StopLiveVideo(); // never started: nothing to stop
            matrox.StopLiveVideo();
            Assert.Null(MIL.WindowShows(Output));
            Assert.Null(MIL.WindowShows(Preview));
            matrox.StartLiveVideo(2, 320, 240, Output, Preview);
            AssertWindowsShow(0x08);
        }

        [Fact]
        public void TwoInstancesShareTheSystemAndShutdownFreesTheirSlots()
        {
            void ThirdThrows()
            {
                IMatrox third = new Matrox();
                var error = Assert.Throws<Exception>(() => third.StartLiveVideo(0, 320, 240, Output, Preview));
                Assert.Equal("Too Many MIL Digitizers", error.Message);
                third.Shutdown();
            }

            var first = Start(0);
            var second = Start(2);
            ThirdThrows();
            second.Shutdown();
            running.Remove(second);
            Assert.True(first.LiveVidInputPresent(0));
            Start(2);
            ThirdThrows();
            ShutdownRunning();
            Start(0);
            AssertWindowsShow(0x40);
        }
    }
}

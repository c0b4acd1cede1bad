/*
 * Holds the three MIL IDs that the live-video grab hook reads for each grabbed frame.
 */
namespace Welvanix.DisplayLink.Video.Matrox32
{
    using global::Matrox.MatroxImagingLibrary;

    internal class HookDataStruct             // Hook data structure.
    {
        public MIL_ID MilDeinterlaceContext;  // Deinterlace context identifier.
        public MIL_ID MilImageDisp;
        public MIL_ID MilImageResize;
    };

}

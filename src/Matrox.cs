/*
 * Drives a Matrox board through MIL for live video. StartLiveVideo allocates the application, the
 * system, a digitizer, grab buffers, a deinterlace context and one display image that two windows
 * show, and then starts MdigProcess. MdigProcess calls LiveVidProcFunc for each grabbed frame,
 * which deinterlaces the frame and scales it into that image. The application, the system and two
 * digitizer slots are static, so up to two instances share one system, and Shutdown frees the
 * shared parts only when both slots are empty. ChangeLiveVideoChannel only stores the source until
 * StartLiveVideo has initialized the instance.
 */
namespace Welvanix.DisplayLink.Video.Matrox32
{   
    using System;
    using System.Runtime.InteropServices;
    using Interfaces.Matrox;
    using global::Matrox.MatroxImagingLibrary;

    public class Matrox : IMatrox
    {
        //--------------------------------------
        // Data
        //--------------------------------------
        // Application, System and Display MIL identifiers
        private static MIL_ID MilApplication = MIL.M_NULL;               // Application identifier.

        //Digitizer variables.
        private MIL_ID MilDigitizer = MIL.M_NULL;                       // Digitizer identifier.
        /// <summary>
        /// These static slots are shared by all instances: the first instance to start takes device
        /// 0, the next takes device 1, and Shutdown clears the slot that was used.
        /// </summary>
        private static MIL_ID MilDigitizerFirst = MIL.M_NULL;
        private static MIL_ID MilDigitizerSecond = MIL.M_NULL;
        private MIL_ID MilDeinterlaceContext = MIL.M_NULL;              // Deinterlace context identifier.
        private MIL_ID MilDisplayImage = MIL.M_NULL;                    // Image buffer identifier

        // Display variables.
        private MIL_ID MilDisplayOutput = MIL.M_NULL;                   // Display identifiers.
        private MIL_ID MilDisplayPreview = MIL.M_NULL;                  // Display identifiers.

        /// <summary>
        /// All NUM_GRAB_IMAGES buffers are handed to MdigProcess as its ring, and Shutdown frees
        /// and resets each one.
        /// </summary>
        private readonly MIL_ID[] MilGrabImages = new MIL_ID[NUM_GRAB_IMAGES];     // Grab image buffer.
        private readonly MIL_ID[] MilPreviousImages = new MIL_ID[MOTION_DETECT_NUM_FRAMES]; // Previous frames buffer.
                        
        private MIL_ID MilResizeBuf = MIL.M_NULL;                       // Temporary buffer for resize.

        private static MIL_ID MilSystem = MIL.M_NULL;                   // System identifier.

        /// <summary>
        /// StartLiveVideo fills its fields and LiveVidProcFunc reads them back through hUserData,
        /// because the static hook has no instance to reach.
        /// </summary>
        private HookDataStruct UserHookData = new HookDataStruct(); // Hook data.

        /// <summary>
        /// The channel number that callers pass indexes this array, so valid channels are 0 to 3,
        /// and any other index throws IndexOutOfRangeException.
        /// </summary>
        private readonly int[] inputSources = new[] { 0x40000000, 0x20000000, 0x08000000, 0x01000000 };

        /// <summary>
        /// Holds the delegate passed to native MdigProcess so it stays referenced while the hook
        /// can be called; the same value is passed again when processing stops.
        /// </summary>
        private MIL_DIG_HOOK_FUNCTION_PTR ProcessingFunctionPtr;

        //Frame grabbing display settings
        private double GrabScale = 1.0;
        /// <summary>
        /// Passed unchanged as M_METHOD of the deinterlace context in StartLiveVideo.
        /// </summary>
        private const int grabDeinterlaceMethod = 33;
        
        //Matrox settings
        private const string DispFormat = "M_DEFAULT";

        //Live video
        private int liveVidInputSrc = 0x40000000;

        //Motion detection.
        private const int MOTION_DETECT_NUM_FRAMES = 3;              // Number of previous frames.
        private const int MOTION_DETECT_THRESHOLD = 10;              // Minimum pixel variation.
        private const int NUM_GRAB_IMAGES = 4;                       // Number of grab image buffer.
#pragma warning disable CA2213 // .NET 8 Missed analyzer false positive
        /// <summary>
        /// Wraps UserHookData; cast to IntPtr, it is the user pointer that MdigProcess passes to
        /// the hook.
        /// </summary>
        private GCHandle hUserData;
#pragma warning restore CA2213
        /// <summary>
        /// Set at the end of StartLiveVideo's allocation block and cleared by Shutdown; it gates
        /// reallocation, channel switching and stopping.
        /// </summary>
        private bool matroxInitialized;
        /// <summary>
        /// Records which static slot this instance's digitizer took, so Shutdown clears the right
        /// one.
        /// </summary>
        private bool _isFirstDig;
        /// <summary>
        /// Trimmed from both sides: StartLiveVideo subtracts twice each offset from the capture
        /// size and sets each offset as the source origin.
        /// </summary>
        private double sourceXoffset;
        private double sourceYoffset;


        //--------------------------------------
        // Functions
        //--------------------------------------
        public void ChangeLiveVideoChannel(int channel)
        {
            // Nothing happens when the requested source is already stored; for example, after
            // LiveVidInputPresent(2), ChangeLiveVideoChannel(2) returns at once.
            if (liveVidInputSrc != inputSources[channel])
            {
                liveVidInputSrc = inputSources[channel];

                // Before initialization the source is only stored, and the next StartLiveVideo
                // replaces it with its own channel argument.
                if (!matroxInitialized)
                {
                    return;
                }

                MIL_INT digIsGrabbing = 0;
                // Processing is stopped and restarted only when a grab is running, so a stopped
                // instance just gets the new channel set on the digitizer.
                MIL.MdigInquire(MilDigitizer, MIL.M_GRAB_IN_PROGRESS, ref digIsGrabbing);
                var wasGrabbing = digIsGrabbing == MIL.M_TRUE;

                if (wasGrabbing)
                {
                    Console.WriteLine("Changing to channel {0}", channel);
                    MIL.MdigProcess(MilDigitizer, MilGrabImages, NUM_GRAB_IMAGES,
                        MIL.M_STOP, MIL.M_DEFAULT, ProcessingFunctionPtr, (IntPtr)hUserData);
                }

                MIL.MdigControl(MilDigitizer, MIL.M_CHANNEL, liveVidInputSrc);

                // Blanks the display image before frames from the new channel arrive and enables
                // transparency on the output display only, then restarts processing with the same
                // ring, delegate and handle.
                if (wasGrabbing)
                {
                    //Clear buffers
                    MIL.MbufClear(MilDisplayImage, 0.0);
                    MIL.MdispControl(MilDisplayOutput, MIL.M_TRANSP_ENABLE, MIL.M_ENABLE);

                    MIL.MdigProcess(MilDigitizer, MilGrabImages, NUM_GRAB_IMAGES,
                        MIL.M_START, MIL.M_DEFAULT, ProcessingFunctionPtr, (IntPtr)hUserData);
                }
            }
        }

        /// <summary>
        /// Probes in two temporary setup contexts, each freed in a finally block. Returns false if
        /// the first allocation fails, or if the inquiry throws or reports a value below 10.
        /// Otherwise it returns true when either system name can be allocated.
        /// </summary>
        public bool IsMatroxInstalled()
        {
            var isInstalled = false;
            MIL_ID PrevThread = MIL.M_NULL; // Previous DX thread.

            // Allocate the DirectX 7 (or higher) thread
            if (MIL.MappAlloc(MIL.M_SETUP, ref PrevThread) == MIL.M_NULL)
                return false;// The MIL DirectX 7 thread could not be allocated 

            try
            {
                var minDirectXValue = 0.0;
                MIL.MappInquire(MIL.M_LOAD_KEYS_DIRECTX, ref minDirectXValue);

                if (minDirectXValue < 10)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Release DirectX 7 thread and select previous thread
                MIL.MappFree(PrevThread);
            }

            // Allocate the DirectX 9 and set it as the default context
            if (MIL.MappAlloc(MIL.M_SETUP | MIL.M_DX_VERSION(9), ref PrevThread) != MIL.M_NULL)
            {
                try
                {
                    // With error printing disabled, a failed MsysAlloc is caught below as
                    // MILException and the next board name is tried.
                    MIL.MappControl(MIL.M_ERROR, MIL.M_PRINT_DISABLE);
                    try
                    {
                        var universalSystem = MIL.M_NULL;
                        MIL.MsysAlloc("M_SYSTEM_MORPHIS", MIL.M_DEFAULT, MIL.M_DEFAULT, ref universalSystem);
                        // Set only after MsysAlloc returns without throwing; the system is freed
                        // at once because this is only a probe.
                        isInstalled = true;
                        MIL.MsysFree(universalSystem);
                    }

                    catch (MILException)
                    {
                        try
                        {
                            var universalSystem = MIL.M_NULL;
                            MIL.MsysAlloc("M_SYSTEM_ORION_HD", MIL.M_DEFAULT, MIL.M_DEFAULT, ref universalSystem);
                            isInstalled = true;
                            MIL.MsysFree(universalSystem);
                        }
                        catch (MILException)
                        {
                            // Neither board is installed.
                        }
                    }
                }
                finally
                {
                    // Release the DirectX 9.0 thread and select previous thread
                    MIL.MappFree(PrevThread);
                    PrevThread = MIL.M_NULL;
                }
            }

            return isInstalled;
        }

        /// <summary>
        /// Switches the digitizer that StartLiveVideo allocated to the given channel and asks
        /// whether a source is present there. That channel stays selected and stored, so a later
        /// ChangeLiveVideoChannel to the same channel does nothing.
        /// </summary>
        public bool LiveVidInputPresent(int channel)
        {
            liveVidInputSrc = inputSources[channel];

            MIL.MdigControl(MilDigitizer, MIL.M_CHANNEL, liveVidInputSrc);


            MIL_INT presentStatus = 0;
            MIL.MdigInquire(MilDigitizer, MIL.M_SOURCE_PRESENT_STATUS, ref presentStatus);
            return presentStatus == MIL.M_TRUE;
        }

        /// <summary>
        /// Frees this instance's parts in order: deinterlace context, buffers, displays, grab ring,
        /// then the digitizer, whose static slot is cleared for reuse. Each handle is reset to
        /// M_NULL, so a repeated call skips parts already freed.
        /// </summary>
        public void Shutdown()
        {
            if (MilDeinterlaceContext != MIL.M_NULL)
                MIL.MimFree(MilDeinterlaceContext);
            if (MilResizeBuf != MIL.M_NULL)
                MIL.MbufFree(MilResizeBuf);
            if (MilDisplayImage != MIL.M_NULL)
                MIL.MbufFree(MilDisplayImage);
            if (MilDisplayPreview != MIL.M_NULL)
                MIL.MdispFree(MilDisplayPreview);
            if (MilDisplayOutput != MIL.M_NULL)
                MIL.MdispFree(MilDisplayOutput);
            MilDeinterlaceContext = MilResizeBuf = MilDisplayImage = MilDisplayPreview = MilDisplayOutput = MIL.M_NULL;

            for (var i = 0; i < NUM_GRAB_IMAGES; i++)
            {
                if (MilGrabImages[i] != MIL.M_NULL)
                {
                    MIL.MbufFree(MilGrabImages[i]);
                    MilGrabImages[i] = MIL.M_NULL;
                }
            }

            if (MilDigitizer != MIL.M_NULL)
            {
                MIL.MdigFree(MilDigitizer);
                MilDigitizer = MIL.M_NULL;
                if (_isFirstDig)
                    MilDigitizerFirst = MIL.M_NULL;
                else
                    MilDigitizerSecond = MIL.M_NULL;
            }

            // The hook can no longer run, so its data is unpinned; a later start allocates all again.
            if (hUserData.IsAllocated)
                hUserData.Free();
            // With this flag false, the next StartLiveVideo runs its full allocation block again.
            matroxInitialized = false;

            // The system and application are static and shared, so only the instance that leaves
            // both digitizer slots empty frees them.
            if (MilDigitizerFirst == MIL.M_NULL && MilDigitizerSecond == MIL.M_NULL)
            {
                if (MilSystem != MIL.M_NULL)
                {
                    MIL.MsysFree(MilSystem);
                    MilSystem = MIL.M_NULL;
                }

                if (MilApplication != MIL.M_NULL)
                {
                    MIL.MappFree(MilApplication);
                    MilApplication = MIL.M_NULL;
                }
            }
        }

        /// <summary>
        /// First call on an instance, and the first after its Shutdown, allocates everything; later
        /// calls only rebind windows, set the channel and restart grabbing. Both windows show the
        /// same display image.
        /// </summary>
        public void StartLiveVideo(int channelNumber, int width, int height,IntPtr outputHandle, IntPtr previewHandle)
        {
            MIL_INT SourceBand = 0;
            MIL_INT CaptureSizeX = 0;
            MIL_INT CaptureSizeY = 0;
            liveVidInputSrc = inputSources[channelNumber];

            // The static application and system are allocated once, and a second instance reuses
            // them.
            if (MilApplication == MIL.M_NULL) //if it's not already set up
            {
                MIL.MappAlloc(MIL.M_DX_VERSION(9), ref MilApplication);
                MIL.MappControl(MIL.M_ERROR, MIL.M_PRINT_DISABLE);
                MIL.MsysAlloc("M_SYSTEM_MORPHIS", MIL.M_DEFAULT, MIL.M_DEFAULT, ref MilSystem);
            }

            if (MilApplication != MIL.M_NULL && !matroxInitialized)
            {
                // Allocate the displays, digitizer and image buffers.
                MIL.MdispAlloc(MilSystem, MIL.M_DEFAULT, DispFormat, MIL.M_DEFAULT, ref MilDisplayOutput);
                MIL.MdispAlloc(MilSystem, MIL.M_DEFAULT, DispFormat, MIL.M_DEFAULT, ref MilDisplayPreview);
                
                // Takes the first free static slot; an instance started while both slots are held
                // throws.
                if (MilDigitizerFirst == MIL.M_NULL)
                {
                    MIL.MdigAlloc(MilSystem, MIL.M_DEV0, DispFormat, MIL.M_DEFAULT, ref MilDigitizerFirst);
                    MilDigitizer = MilDigitizerFirst;
                    _isFirstDig = true;
                }
                else if (MilDigitizerSecond == MIL.M_NULL)
                {
                    MIL.MdigAlloc(MilSystem, MIL.M_DEV1, DispFormat, MIL.M_DEFAULT, ref MilDigitizerSecond);
                    MilDigitizer = MilDigitizerSecond;
                    _isFirstDig = false;
                }
                else
                {
                    throw new Exception("Too Many MIL Digitizers");
                }

                //Set grab scale
                MIL.MdigControl(MilDigitizer, MIL.M_GRAB_SCALE, GrabScale);
                MIL.MdigControl(MilDigitizer, MIL.M_COUNTRY_FORMAT, MIL.M_ENABLE);

                MIL.MdigInquire(MilDigitizer, MIL.M_SIZE_BAND, ref SourceBand);
                MIL.MdigInquire(MilDigitizer, MIL.M_SIZE_X, ref CaptureSizeX);
                MIL.MdigInquire(MilDigitizer, MIL.M_SIZE_Y, ref CaptureSizeY);

                // For example, a reported size of 720 x 480 with offsets 8 and 4 gives 704 x 472,
                // and with GrabScale 1.0 each grab buffer and the resize buffer are 704 x 472.
                CaptureSizeX -= (MIL_INT)(2 * sourceXoffset);
                CaptureSizeY -= (MIL_INT)(2 * sourceYoffset);

                for (var i = 0; i < NUM_GRAB_IMAGES; i++)
                {
                    MIL.MbufAllocColor(MilSystem,
                        SourceBand,
                        (int)(CaptureSizeX * GrabScale),
                        (int)(CaptureSizeY * GrabScale),
                        8 + MIL.M_UNSIGNED,
                        MIL.M_IMAGE + MIL.M_DISP + MIL.M_PROC,
                        ref MilGrabImages[i]);
                }


                MIL.MimAlloc(MilSystem, MIL.M_DEINTERLACE_CONTEXT, MIL.M_DEFAULT, ref MilDeinterlaceContext);

                //allocate the display image
                MIL.MbufAllocColor(MilSystem,
                    SourceBand,
                    width,
                    height,
                    8 + MIL.M_UNSIGNED,
                    MIL.M_IMAGE + MIL.M_PROC + MIL.M_GRAB + MIL.M_DISP,
                    ref MilDisplayImage);

                // The resize buffer matches the grab size and receives the deinterlaced frame in
                // the hook before that frame is scaled into the display image.
                MIL.MbufAllocColor(MilSystem,
                    SourceBand,
                    (int)(CaptureSizeX * GrabScale),
                    (int)(CaptureSizeY * GrabScale),
                    8 + MIL.M_UNSIGNED,
                    MIL.M_IMAGE + MIL.M_PROC,
                    ref MilResizeBuf);

                // The display image starts at zero until the first frame is processed.
                MIL.MbufClear(MilDisplayImage, 0.0);


                // Applied identically to both displays below.
                const int internalKey = 0x00200000;

                MIL.MdispControl(MilDisplayOutput, MIL.M_CACHE, MIL.M_DISABLE); //disable caching
                MIL.MdispControl(MilDisplayOutput, MIL.M_COLOR_KEY_MODE, internalKey);

                MIL.MdispControl(MilDisplayPreview, MIL.M_CACHE, MIL.M_DISABLE); //disable caching
                MIL.MdispControl(MilDisplayPreview, MIL.M_COLOR_KEY_MODE, internalKey);

                //Configure the deinterlace context
                MIL.MimControl(MilDeinterlaceContext, MIL.M_METHOD, grabDeinterlaceMethod);
                
                // The source origin equals the offsets subtracted from the capture size above, so
                // the grabbed area is centred in the full frame.
                MIL.MdigControl(MilDigitizer, MIL.M_SRC_Y1, sourceYoffset);
                MIL.MdigControl(MilDigitizer, MIL.M_SRC_X1, sourceXoffset);


                // The hook reads these three IDs, so they must be set before processing starts.
                UserHookData.MilImageDisp = MilDisplayImage;
                UserHookData.MilImageResize = MilResizeBuf;
                UserHookData.MilDeinterlaceContext = MilDeinterlaceContext;
                hUserData = GCHandle.Alloc(UserHookData);

                // Stored in a field so the delegate outlives this call while native code holds it.
                ProcessingFunctionPtr = LiveVidProcFunc;
                matroxInitialized = true;
            }

            // Runs on every call, including restarts after StopLiveVideo, so new window handles
            // are bound and the stored channel is applied before grabbing starts.
            MIL.MdispSelectWindow(MilDisplayOutput, MilDisplayImage, outputHandle);
            MIL.MdispSelectWindow(MilDisplayPreview, MilDisplayImage, previewHandle);
            MIL.MdigControl(MilDigitizer, MIL.M_CHANNEL, liveVidInputSrc);
            MIL.MdigProcess(MilDigitizer, MilGrabImages, NUM_GRAB_IMAGES,
                MIL.M_START, MIL.M_DEFAULT, ProcessingFunctionPtr, (IntPtr)hUserData);
        }


        /// <summary>
        /// Runs for each grabbed frame; being static, it takes all its state from the GCHandle
        /// passed as user data. It deinterlaces the modified grab buffer into the resize buffer,
        /// with one source and one destination, then stretches that buffer to fill the display
        /// image that both windows show. It returns 0 in every case.
        /// </summary>
        private static MIL_INT LiveVidProcFunc(MIL_INT HookType, MIL_ID HookId, IntPtr HookDataPtr)
        {
            MIL_ID ModifiedBufferId = MIL.M_NULL;

            // A zero pointer skips the frame.
            if (HookDataPtr != IntPtr.Zero)
            {
                //retrieve the MIL_ID of the grabbed buffer
                GCHandle hUserData = (GCHandle)HookDataPtr;
                HookDataStruct UserStructPtr = (HookDataStruct)hUserData.Target;
                MIL.MdigGetHookInfo(HookId, MIL.M_MODIFIED_BUFFER + MIL.M_BUFFER_ID, ref ModifiedBufferId);


                MIL.MimDeinterlace(UserStructPtr.MilDeinterlaceContext, ref ModifiedBufferId, ref UserStructPtr.MilImageResize, 1, 1, MIL.M_DEFAULT);
                MIL.MimResize(UserStructPtr.MilImageResize, UserStructPtr.MilImageDisp,
                    MIL.M_FILL_DESTINATION, MIL.M_FILL_DESTINATION, MIL.M_DEFAULT);
            }

            return 0;
        }



        /// <summary>
        /// Stops processing with the same ring, delegate and handle used to start it, then
        /// deselects each display that reports a non-null overlay ID. Nothing is freed, so a later
        /// StartLiveVideo only rebinds windows and restarts.
        /// </summary>
        public void StopLiveVideo()
        {
            if (MilApplication == MIL.M_NULL)
                return;

            if (!matroxInitialized)
                return;

            // Reused for both display inquiries.
            MIL_ID Id = MIL.M_NULL;

            MIL.MdigProcess(MilDigitizer, MilGrabImages, NUM_GRAB_IMAGES,
                MIL.M_STOP, MIL.M_DEFAULT, ProcessingFunctionPtr, (IntPtr)hUserData);


            if (MilDisplayOutput != MIL.M_NULL)
            {
                MIL.MdispInquire(MilDisplayOutput, MIL.M_OVERLAY_ID, ref Id);
                if (Id != MIL.M_NULL)
                    MIL.MdispSelect(MilDisplayOutput, MIL.M_NULL);
            }
            if (MilDisplayPreview != MIL.M_NULL)
            {
                MIL.MdispInquire(MilDisplayPreview, MIL.M_OVERLAY_ID, ref Id);
                if (Id != MIL.M_NULL)
                    MIL.MdispSelect(MilDisplayPreview, MIL.M_NULL);
            }

        }
    }
}

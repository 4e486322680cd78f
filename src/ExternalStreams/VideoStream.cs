using System.Drawing;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using CoreLogic.Sources;
using CoreLogic.Sources.Video;
using CoreLogic.Utilities;
using static CoreLogic.Utilities.DeviceList;
using DirectShowLib;
using AgentService.Code;
using CoreLogic;
using System.Threading.Tasks;

// ReSharper disable PossibleNullReferenceException

namespace AgentService.ExternalStreams
{
    /// <summary>
    /// Capture source that runs a DirectShow graph on a long-running task and hands RGB24 frames to
    /// the owning external stream. The graph is stopped when Stop is called, when the app shuts
    /// down, when the graph reports an error, or when no frame arrives for six seconds.
    /// </summary>
    internal class VideoStream : VideoBase
    {
        public ExternalVideoStream EDS;
        private ManualResetEvent _abort;
        private bool _stopRequested;
        private ReasonToFinishPlaying _res = ReasonToFinishPlaying.StoppedByUser;
        private DateTime _lastFrame;
        private Task _task;

        internal VideoStream(ExternalVideoStream eds) : base(eds.Camera, "External video stream")
        {
            EDS = eds;
            _abort = new ManualResetEvent(false);
        }

        /// <summary>
        /// Only the first call records its reason; later calls return early, so the reason reported
        /// to PlayFinished is the one given first.
        /// </summary>
        public void Stop(ReasonToFinishPlaying res)
        {
            if (_stopRequested)
                return;
            _stopRequested = true;
            _res = res;
            // Init closes the event when its run ends, so a Stop that comes just then finds it
            // closed, and has nothing left to stop.
            try { _abort?.Set(); } catch (ObjectDisposedException) { }
        }

        public void Start()
        {
            // A second Start while the capture task is still running is ignored, so only one graph
            // exists per instance.
            if (Helper.TaskRunning(_task))
                return;
            _lastFrame = DateTime.UtcNow;
            _stopRequested = false;
            // A fresh event replaces the one the constructor made, and the one that was closed at
            // the end of an earlier run. It is made before the task, so that a Stop right after
            // Start reaches it.
            _abort = new ManualResetEvent(false);

            // The configured substream holds the device path (moniker) that Dshow.LoadDevices
            // keyed each device by.
            var dev = DeviceList.VideoDevices.FirstOrDefault(p => p.Moniker == EDS.Camera.CameraObject.settings.substream);
            int propIndex = 0;
            if (dev != null)
            {
                // "propindex" selects the Nth usable format counted the same way GetVideoOptions
                // lists them. An index past the end falls back to the first format. A value that
                // is not a number makes Convert.ToInt32 throw here, before the task is created.
                var p = Statics.Nv(EDS.Camera.CameraObject.settings.namevaluesettings, "propindex");
                if (!String.IsNullOrEmpty(p))
                {
                    propIndex = Convert.ToInt32(p);
                }

                if (propIndex >= dev.VideoOptions.Count)
                {
                    propIndex = 0;
                }
            }

            _task = new Task(() =>
            {
                Init(dev, propIndex);
            },TaskCreationOptions.LongRunning);
            _task.ConfigureAwait(false);
            _task.Start();

        }

        /// <summary>
        /// Runs on the capture task and blocks until the graph stops. It always ends by calling
        /// PlayFinished, either directly when the device is not found or after cleanup.
        /// </summary>
        private void Init(DeviceConfig config, int propIndex)
        {
            string moniker = "";
            if (config?.Moniker!=null)
            {
                moniker = config.Moniker;
            }
            DsDevice device = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice).FirstOrDefault(p => p.DevicePath == moniker);

            if (device == null)
            {
                EDS.PlayFinished(ReasonToFinishPlaying.StoppedByUser);
                return;
            }

            VideoGrabber callback = null;
            ICaptureGraphBuilder2 capGraph = null;
            IFilterGraph2 graph = null;
            object sourceObject = null;
            SampleGrabber sampGrabber = null;

            try
            {
                // Get the ICaptureGraphBuilder2
                capGraph = (ICaptureGraphBuilder2) new CaptureGraphBuilder2();

                // Get the IGraphBuilder
                graph = new FilterGraph() as IFilterGraph2;

                // Link the ICaptureGraphBuilder2 to the IGraphBuilder
                capGraph.SetFiltergraph(graph);

  

                // Add the video device
                IBaseFilter sourceFilter = null;
                graph.AddSourceFilterForMoniker(device.Mon, null, device.Name, out sourceFilter);
                if (sourceFilter == null)
                    throw new ApplicationException("Failed creating device object for moniker");

                var sourcePin = DsFindPin.ByCategory(sourceFilter, PinCategory.Capture, 0);


                capGraph.FindInterface(PinCategory.Capture, MediaType.Video, sourceFilter, typeof(IAMStreamConfig).GUID, out sourceObject);
                if (sourceObject != null)
                {
                    // cast to the config object and use it to set the preferred capture size
                    var videoStreamConfig = (IAMStreamConfig)sourceObject;

                    if (videoStreamConfig != null)
                    {
                        videoStreamConfig.GetNumberOfCapabilities(out int iCount, out int iSize);
                        if (iCount > 0)
                        {
                            sourcePin.EnumMediaTypes(out var ipEnum);
                            var mt = new AMMediaType[1];
                            ipEnum.Next(1, mt, IntPtr.Zero);

                            var v = new VideoInfoHeader();
                            int bestMtIndex = 0;
                            int fetch = 0;
                            // Counts every media type in fetch, but only those with a non-empty
                            // bitmap header in bestMtIndex. For example, with propIndex 1 and
                            // types [invalid, valid, valid], the loop stops with fetch 2 and
                            // bestMtIndex 1. fetch then indexes GetStreamCaps, so this relies on
                            // the pin's enumeration order matching the capability order.
                            while (mt.Length > 0 && mt[0] != null)
                            {
                                Marshal.PtrToStructure(mt[0].formatPtr, v);
                                DsUtils.FreeAMMediaType(mt[0]);
                                if (v.BmiHeader.Size > 0 && v.BmiHeader.BitCount > 0)
                                {
                                    if (bestMtIndex == propIndex)
                                        break;
                                    bestMtIndex += 1;
                                }
                                ipEnum.Next(1, mt, IntPtr.Zero);
                                fetch += 1;
                            }

                            // GetStreamCaps needs a caller-owned buffer of the size reported by
                            // GetNumberOfCapabilities. The buffer is only scratch here and is
                            // freed straight away.
                            var pSCC = Marshal.AllocCoTaskMem(iSize);
                            videoStreamConfig.GetStreamCaps(fetch, out var m, pSCC);
                            Marshal.FreeCoTaskMem(pSCC);
                            videoStreamConfig.SetFormat(m);
                            DsUtils.FreeAMMediaType(m);
                            Marshal.ReleaseComObject(ipEnum);
                            Marshal.ReleaseComObject(sourcePin);
                        }
                    }
                }
            
                // Create the video Sample grabber
                sampGrabber = new SampleGrabber();


                var sampleGrabberI = (ISampleGrabber)sampGrabber;
                var baseFilterI = (IBaseFilter)sampGrabber;

                // Add all the filters to the graph
                graph.AddFilter(sourceFilter, "source");
                graph.AddFilter(baseFilterI, "grabber_video");

                // Create a general media type which just specifies we're after video (we'll not get sub-types such as H264)
                // RGB24 will always be reported as RGB24 MediaSubType
                var videoMt = new AMMediaType()
                {
                    majorType = MediaType.Video,
                    subType = MediaSubType.RGB24
                };
                // Asking for RGB24 makes RenderStream put in whatever decoder is needed between a
                // compressed source format and the grabber.
                sampleGrabberI.SetMediaType(videoMt);

                // With buffering and one-shot off, every sample goes straight to the callback and
                // the graph keeps running.
                sampleGrabberI.SetBufferSamples(false);
                sampleGrabberI.SetOneShot(false);

                // RenderStream builds the actual chain, so the grabber's connected type is only
                // known after this call.
                capGraph.RenderStream(PinCategory.Capture, MediaType.Video, sourceFilter, null, baseFilterI);

                // Takes the already-configured mode for the sample grabber (will be H264 for example) and forces it to be captured in RGB24
                if (sampleGrabberI.GetConnectedMediaType(videoMt) == 0)
                {
                    var header = (VideoInfoHeader)Marshal.PtrToStructure(videoMt.formatPtr, typeof(VideoInfoHeader));
                    // A positive biHeight means a bottom-up DIB. The height is stored as a
                    // positive value and the frame is marked for flipping instead.
                    callback = new VideoGrabber(this, new Size(header.BmiHeader.Width, Math.Abs(header.BmiHeader.Height)));
                    callback.NeedInvert = header.BmiHeader.Height > 0;
                    DsUtils.FreeAMMediaType(videoMt);
                    sampleGrabberI.SetCallback(callback, 1);
                }

                var mediaCtrl = (IMediaControl)graph;
                var evt = (IMediaEventEx)graph;

                // Start the graph
                mediaCtrl.Run();

                _lastFrame = DateTime.UtcNow;
                do
                {
                    if (evt !=null)
                    {
                         // Waits up to 1 s for a graph event. Its parameters must be freed
                         // whatever the event code is.
                         if (evt.GetEvent(out EventCode evCode, out IntPtr param1, out IntPtr param2, 1000) >= 0)
                         {
                             evt.FreeEventParams(evCode, param1, param2);
                             switch (evCode)
                             {
                                 case EventCode.ErrorAbort:
                                 case EventCode.NeedRestart:
                                 case EventCode.DeviceLost:
                                 case EventCode.PleaseReOpen:
                                 case EventCode.ErrorAbortEx:
                                    
                                        _res = ReasonToFinishPlaying.StoppedByUser;
                                        _abort?.Set();
                                   
                                     break;
                             }

                         }
                    }

                    // Watchdog. _lastFrame is refreshed by NewFrame, so six seconds with no frame
                    // ends the loop even if the graph never raised an error event.
                    if (_lastFrame < DateTime.UtcNow.AddSeconds(-6))
                    {
                        _res = ReasonToFinishPlaying.StoppedByUser;
                        _abort?.Set();
                    }

                } while (!_abort.WaitOne(20) && !Statics.ShuttingDown);

                // Detaching the callback before Stop keeps frames from reaching NewFrame while the
                // graph is shutting down.
                sampleGrabberI.SetCallback(null, 0);
                mediaCtrl.Stop();

          
            }
            catch (Exception ee)
            {
                Logger.LogException(ee);
                _res = ReasonToFinishPlaying.StoppedByUser;
            }
            finally
            {
                // COM objects are released in the finally block so that a failure while building
                // the graph still frees the device.
                callback?.Free();

                if (sampGrabber != null)
                {
                    Marshal.ReleaseComObject(sampGrabber);
                    sampGrabber = null;
                }
                if (sourceObject != null)
                {
                    Marshal.ReleaseComObject(sourceObject);
                    sourceObject = null;
                }
                if (graph != null)
                {
                    Marshal.ReleaseComObject(graph);
                    graph = null;
                }
                if (capGraph != null)
                {
                    Marshal.ReleaseComObject(capGraph);
                    capGraph = null;
                }
            }

            EDS.PlayFinished(_res);

            // Closed only after PlayFinished. Stop then sees null and skips Set, through the
            // null-conditional operator, or finds it closed if it read the field just before.
            _abort.Close();
            _abort = null;
        }

        /// <summary>
        /// Called from the grabber callback on a DirectShow thread. The buffer holds 3 bytes per
        /// pixel (RGB24) and is only valid during this call.
        /// </summary>
        public unsafe void NewFrame(Size frameSize, byte* buffer, uint len)
        {


            // EDS is copied to a local once, so a later change to the field cannot take effect
            // between the null check and its use.
            var ds = EDS;
            if (ds == null)
                return;
            ds.AddFrame(frameSize, buffer, len, 3);
            _lastFrame = DateTime.UtcNow;
            ds.AdjustedFrameRate = AdjustedFrameRate;

        }

        /// <summary>
        /// Polled from outside. Its eight-second limit is looser than the six-second check in Init,
        /// so it only acts if that loop is not cutting in.
        /// </summary>
        public void Tick()
        {
            if (!_stopRequested && _lastFrame < DateTime.UtcNow.AddSeconds(-8))
            {
                Stop(ReasonToFinishPlaying.StoppedByUser);
            }
        }
    }
}

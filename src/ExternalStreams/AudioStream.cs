using System;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;
using AgentService.Properties;
using CoreLogic;
using CoreLogic.Sources;
using CoreLogic.Sources.Audio.streams;
using CoreLogic.Utilities;
using DirectShowLib;
using NAudio.Wave;

namespace AgentService.ExternalStreams
{
    /// <summary>
    /// Runs one capture graph per Start on a long-running task and reports PlayFinished once when
    /// it ends. A gap of more than 3 seconds without samples ends it with DeviceLost.
    /// </summary>
    class AudioStream
    {
        public ExternalAudioStream EDS;
        private ManualResetEvent _abort;
        private bool _stopRequested;
        private DateTime _lastFrame;
        /// <summary>
        /// Reason reported by PlayFinished. Stop overwrites it, and any error or stall sets
        /// DeviceLost.
        /// </summary>
        private ReasonToFinishPlaying _res = ReasonToFinishPlaying.DeviceLost;
        private Task _task;

        internal AudioStream(ExternalAudioStream eds)
        {
            EDS = eds;
            _abort = new ManualResetEvent(false);
        }

        public void Stop(ReasonToFinishPlaying res)
        {
            // Only the first Stop takes effect, so later reasons are ignored until Start clears
            // the flag.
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
            // A second Start while the task still runs does nothing.
            if (Helper.TaskRunning(_task))
                return;

            string moniker = EDS.Microphone.MicrophoneObject.settings?.sourcename??"";
            // Resets the stall clock so a timestamp left from an earlier run cannot trip Tick
            // straight away.
            _lastFrame = DateTime.UtcNow;
            _stopRequested = false;
            // Made before the task, so that a Stop right after Start reaches the run's event.
            _abort = new ManualResetEvent(false);
            int propIndex = 0;
            // The source name may end in "/opt/N" to pick a capability index, e.g. "dev/opt/2"
            // gives moniker "dev" and index 2. A suffix that is not a number throws here, before
            // any task exists.
            string[] ss = moniker.Split(new [] { "/opt/" }, StringSplitOptions.None);
            if (ss.Length > 1)
            {
                moniker = ss[0];
                propIndex = Convert.ToInt32(ss[1]);
            }
            // Null when no device matches; Init then reports DeviceLost without building a graph.
            var dev = DeviceList.AudioDevices.FirstOrDefault(p => p.Moniker == moniker);

            _task = new Task(() => { Init(dev, propIndex); }, TaskCreationOptions.LongRunning);
// ReSharper disable once MethodSupportsCancellation
            _task.ConfigureAwait(false);
            _task.Start();
        }

        private void Init(DeviceList.DeviceConfig config, int propIndex)
        {
            string moniker = "";
            if (config != null && config.Moniker != null)
                moniker = config.Moniker;

            var device = DsDevice.GetDevicesOfCat(FilterCategory.AudioInputDevice).FirstOrDefault(p => p.DevicePath == moniker);

            if (device == null)
            {
                EDS.PlayFinished(ReasonToFinishPlaying.DeviceLost);
                return;
            }

            AudioGrabber grabber = null;
            ICaptureGraphBuilder2 captureGraph = null;
            IFilterGraph2 graph = null;
            object sourceObject = null;
            SampleGrabber sampGrabber = null;
            try
            {
                captureGraph = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();
                graph = (IFilterGraph2)new FilterGraph();
                captureGraph.SetFiltergraph(graph);

                graph.AddSourceFilterForMoniker(device.Mon, null, device.Name, out IBaseFilter aCap);
                if (aCap == null)
                    throw (new ApplicationException("Failed creating audio device for moniker"));

                var cpPin = DsFindPin.ByCategory(aCap, PinCategory.Capture, 0);
                captureGraph.FindInterface(PinCategory.Capture, MediaType.Audio, aCap, typeof(IAMStreamConfig).GUID, out sourceObject);

                AMMediaType media = new AMMediaType();
                if (sourceObject != null)
                {
                    IAMStreamConfig audioStreamConfig = (IAMStreamConfig)sourceObject;
                    audioStreamConfig.GetNumberOfCapabilities(out int iCount, out int iSize);
                    if (iCount == 0)
                        throw (new ApplicationException("No compatible audio stream found"));

                    // Clamps to the last capability, e.g. 5 capabilities and index 9 give index 4.
                    propIndex = Math.Min(iCount - 1, propIndex);

                    IntPtr TaskMemPointer = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(iSize);
                    audioStreamConfig.GetStreamCaps(propIndex, out var mt, TaskMemPointer);
                    System.Runtime.InteropServices.Marshal.FreeCoTaskMem(TaskMemPointer);

                    // InFormat comes from the chosen capability entry, before it is applied with
                    // SetFormat.
                    var wav = (WaveFormatEx)System.Runtime.InteropServices.Marshal.PtrToStructure(mt.formatPtr, typeof(WaveFormatEx));
                    EDS.InFormat = new WaveFormat(wav.nSamplesPerSec, wav.wBitsPerSample, wav.nChannels);

                    audioStreamConfig.SetFormat(mt);
                    DsUtils.FreeAMMediaType(mt);

                    var pConfig = (IAMBufferNegotiation)cpPin;

                    audioStreamConfig.GetFormat(out media);
                    if (media.formatType == FormatType.WaveEx)
                    {
                        var pWF = new WaveFormatEx();
                        System.Runtime.InteropServices.Marshal.PtrToStructure(media.formatPtr, pWF);
                        // Asks for buffers holding about 100 ms of audio, e.g. 176400 bytes per
                        // second gives 17640 bytes. The -1 fields leave those choices to the
                        // allocator.
                        AllocatorProperties pProp = new AllocatorProperties
                        {
                            cBuffers = -1,
                            cbBuffer = pWF.nAvgBytesPerSec * 100 / 1000,
                            cbAlign = -1,
                            cbPrefix = -1
                        };
                        pConfig.SuggestAllocatorProperties(pProp);
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(cpPin);
                }
                else
                {
                    throw (new ApplicationException("No compatible audio stream found"));
                }


                sampGrabber = new SampleGrabber();

                var grabberSamp = (ISampleGrabber)sampGrabber;
                var grabberBase = (IBaseFilter)sampGrabber;

                graph.AddFilter(aCap, "source");
                graph.AddFilter(grabberBase, "grabber_audio");

                // The grabber accepts only the format read back from the device.
                grabberSamp.SetMediaType(media);
                DsUtils.FreeAMMediaType(media);
                // Samples are not kept by the grabber; they reach the code only through the
                // callback.
                grabberSamp.SetBufferSamples(false);
                grabberSamp.SetOneShot(false);

                captureGraph.RenderStream(PinCategory.Capture, MediaType.Audio, aCap, null, grabberBase);

                // The callback is attached only when the grabber connected. Otherwise no samples
                // arrive and the 3-second check ends the loop.
                if (grabberSamp.GetConnectedMediaType(media) == 0)
                {
                    grabber = new AudioGrabber(this);
                    // Mode 1 selects BufferCB, so SampleCB is never used for data.
                    grabberSamp.SetCallback(grabber, 1);
                }
                DsUtils.FreeAMMediaType(media);

                var mediaCtrl = (IMediaControl)graph;
                IMediaEventEx mediaEvent = (IMediaEventEx)graph;

                mediaCtrl.Run();
                _lastFrame = DateTime.UtcNow;
                do
                {
                    if (mediaEvent != null)
                    {
                        // Waits up to 1000 ms for one graph event per pass.
                        if (mediaEvent.GetEvent(out var code, out var p1, out var p2, 1000) >= 0)
                        {
                            // Only the event code is used, so the parameters are freed first.
                            mediaEvent.FreeEventParams(code, p1, p2);
                            switch (code)
                            {
                                case EventCode.ErrorAbort:
                                case EventCode.NeedRestart:
                                case EventCode.DeviceLost:
                                case EventCode.PleaseReOpen:
                                case EventCode.ErrorAbortEx:
                                    _res = ReasonToFinishPlaying.DeviceLost;
                                    _abort?.Set();
                                    break;
                            }
                        }
                    }

                    if (_lastFrame < DateTime.UtcNow.AddSeconds(-3))
                    {
                        _res = ReasonToFinishPlaying.DeviceLost;
                        _abort?.Set();
                    }

                } while (!_abort.WaitOne(20) && !Statics.ShuttingDown);

                // Detaches the callback before stopping, so no sample reaches NewFrame during
                // teardown.
                grabberSamp.SetCallback(null, 0);
                mediaCtrl.Stop();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, nameof(Init), false);
                _res = ReasonToFinishPlaying.DeviceLost;
            }
                
            finally
            {
                if (sampGrabber != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(sampGrabber);
                    sampGrabber = null;
                }

                if (sourceObject != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(sourceObject);
                    sourceObject = null;
                }
                if (graph != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(graph);
                    graph = null;
                }
                if (captureGraph != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(captureGraph);
                    captureGraph = null;
                }
            }
            // Reached on every path once a device was found, including errors.
            EDS.PlayFinished(_res);
            _abort.Close();
            _abort = null;
        }

        public void NewFrame(byte[] buffer)
        {
            var eds = EDS;
            if (eds == null)
                return;
            eds.AddFrame(buffer);
            _lastFrame = DateTime.UtcNow;
        }

        public void Tick()
        {
            if (_stopRequested)
                return;
            // Applies the same 3-second limit from outside the capture loop. Stop ignores repeated
            // calls.
            if (_lastFrame < DateTime.UtcNow.AddSeconds(-3))
                Stop(ReasonToFinishPlaying.DeviceLost);
        }
    }

    class AudioGrabber : ISampleGrabberCB
    {
        private readonly AudioStream _parent;
        public AudioGrabber(AudioStream parent)
        {
            _parent = parent;
        }

        public int BufferCB(double sampleTime, IntPtr buffer, int bufferLen)
        {
            // Empty buffers do not refresh the stall clock.
            if (bufferLen == 0)
                return 0;
            // Copied because the graph owns the buffer only for the duration of the callback.
            var frame = new byte[bufferLen];
            System.Runtime.InteropServices.Marshal.Copy(buffer, frame, 0, bufferLen);

            _parent.NewFrame(frame);

            return 0;
        }

        public int SampleCB(double SampleTime, IMediaSample pSample)
        {
            return 0;
        }
    }
}

/*
 * Builds the shared device list by asking DirectShow for every video and audio capture device and
 * probing each one's capture formats. LoadDevices clears DeviceList.Devices, then enumerates both
 * categories and adds one DeviceConfig per named device, keyed by its device path. GetVideoOptions
 * and GetAudioOptions each open a short-lived filter graph on the device, walk the media types of
 * its first capture pin, and turn the usable ones into option entries. Any negative HRESULT is
 * turned into an exception by ThrowIfFail, and the probe methods catch and log it. On failure they
 * return whatever options were gathered before it.
 */
using System.Collections.Generic;
using DirectShowLib;
using System;
using System.Runtime.InteropServices;
using CoreLogic;
using CoreLogic.Utilities;
using static CoreLogic.Utilities.DeviceList;

namespace AgentService.Code
{
    public static class Dshow
    {
        public static void LoadDevices()
        {
            if (Statics.LoadingDevices) //ona tad un otra tredā korekti iekraus sarakstu
            {
                return;
            }
            try
            {
                Statics.LoadingDevices = true;
                // The list is emptied before enumeration starts, so other threads reading it
                // during a load see a partial list.
                DeviceList.Devices.Clear();
                DsDevice[] videoInputDevices;
                // Each category is enumerated under its own catch, so a failure for video still
                // lets audio devices load, and the reverse.
                try
                {
                    videoInputDevices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                }
                catch (Exception e)
                {
                    Logger.LogException(e);
                    videoInputDevices = new DsDevice[0];
                }
                DsDevice[] audioInputDevices;
                try
                {
                    audioInputDevices = DsDevice.GetDevicesOfCat(FilterCategory.AudioInputDevice);
                }
                catch (Exception e)
                {
                    Logger.LogException(e);
                    audioInputDevices = new DsDevice[0];
                }
                
                if (videoInputDevices.Length == 0)
                    Logger.LogSystem("No reported DirectX compatible video devices", "LoadDevices");
                else
                {
                    foreach (DsDevice captureDevice in videoInputDevices)
                    {
                        if (captureDevice.Name == null)
                        {
                            Logger.LogSystem("Skip video device (null name)", "LoadDevices");
                            continue;
                        }
                        Logger.LogSystem("Analysing video device: " + captureDevice.Name, "LoadDevices");
                        // Building the entry opens the device to probe its formats, so each device
                        // is briefly put into a filter graph here.
                        var d = new DeviceConfig(captureDevice.Name,"dshow", DeviceType.Video,captureDevice.DevicePath) {VideoOptions = GetVideoOptions(captureDevice)};
                        // Video and audio share one dictionary keyed by device path, so a second
                        // device with an existing path is dropped and the first entry stays.
                        DeviceList.Devices.TryAdd(captureDevice.DevicePath, d);
                    }
                }

                if (audioInputDevices.Length == 0)
                    Logger.LogSystem("No reported DirectX compatible audio devices", "LoadDevices");
                else
                {
                    foreach (DsDevice captureDevice in audioInputDevices)
                    {
                        if (captureDevice.Name == null)
                        {
                            Logger.LogSystem("Skip audio device (null name)", "LoadDevices");
                            continue;
                        }
                        Logger.LogSystem("Analysing audio device: " + captureDevice.Name, "LoadDevices");
                        var d = new DeviceConfig(captureDevice.Name, "dshow", DeviceType.Audio, captureDevice.DevicePath) {AudioOptions = GetAudioOptions(captureDevice)};
                        DeviceList.Devices.TryAdd(captureDevice.DevicePath,d);
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            // This follows a catch-all, so the flag is cleared after any exception in the body and
            // the next call can load again.
            Statics.LoadingDevices = false;
        }

        private static List<AudioOption> GetAudioOptions(DsDevice audDev)
        {
            var res = new List<AudioOption>();
         
            try
            {
                // A fresh graph exists only to host the source filter while its formats are read;
                // it is never run.
                var graph = new FilterGraph() as IFilterGraph2;
                if (graph == null)
                    return res;

                ThrowIfFail(nameof(graph.AddSourceFilterForMoniker),
                    graph.AddSourceFilterForMoniker(
                        audDev.Mon, null, audDev.Name, out var sourceFilter));

                // Only the first capture pin is probed; a device without one yields an empty
                // option list.
                var audioOutputPin = DsFindPin.ByCategory(sourceFilter, PinCategory.Capture, 0);
                if (audioOutputPin == null)
                    return res;

                var waveFormatData = new WaveFormatEx();

                ThrowIfFail(nameof(audioOutputPin.EnumMediaTypes),
                    audioOutputPin.EnumMediaTypes(out var mediaTypeEnum));

                var mediaTypes = new AMMediaType[1];
                // The first media type is fetched before the loop, which then reads one type and
                // fetches the next on each pass.
                ThrowIfFail("mediaTypeEnum.Next",
                    mediaTypeEnum.Next(1, mediaTypes, IntPtr.Zero));

                // The loop stops once Next leaves no media type in the single slot, which happens
                // when the enumeration is exhausted.
                while (mediaTypes.Length > 0 && mediaTypes[0] != null)
                {

                    // The format block is copied into the reused struct before the media type is
                    // freed, because freeing also releases the block that formatPtr points to.
                    Marshal.PtrToStructure(mediaTypes[0].formatPtr, waveFormatData);
                    DsUtils.FreeAMMediaType(mediaTypes[0]);

                    // Formats that report zero channels are skipped and add no option.
                    if (waveFormatData.nChannels > 0)
                    {
                        res.Add(new AudioOption(waveFormatData.nSamplesPerSec,waveFormatData.wBitsPerSample, waveFormatData.nChannels));
                    }

                    // Next iteration...
                    ThrowIfFail("mediaTypeEnum.Next loop", mediaTypeEnum.Next(1, mediaTypes, IntPtr.Zero));
                }
                Marshal.ReleaseComObject(mediaTypeEnum);
                Marshal.ReleaseComObject(audioOutputPin);
                Marshal.ReleaseComObject(sourceFilter);
                Marshal.ReleaseComObject(graph);
                
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            return res;
        }
        /// <summary>
        /// Only formats with a non-zero header size and bit count are listed. VideoStream.Init
        /// counts formats with the same test to turn a stored propindex back into a media type, so
        /// both filters must stay the same.
        /// </summary>
        private static List<VideoOption> GetVideoOptions(DsDevice vidDev)
        {
            var res = new List<VideoOption>();

            try
            {
                var graph = new FilterGraph() as IFilterGraph2;
                if (graph == null)
                    return res;

                ThrowIfFail(nameof(graph.AddSourceFilterForMoniker),
                    graph.AddSourceFilterForMoniker(
                        vidDev.Mon, null, vidDev.Name, out var sourceFilter));

                var videoOutputPin = DsFindPin.ByCategory(sourceFilter, PinCategory.Capture, 0);
                if (videoOutputPin == null)
                    return res;

                var videoFormatData = new VideoInfoHeader();

                ThrowIfFail(nameof(videoOutputPin.EnumMediaTypes),
                    videoOutputPin.EnumMediaTypes(out var mediaTypeEnum));

                var mediaTypes = new AMMediaType[1];
                ThrowIfFail("mediaTypeEnum.Next",
                    mediaTypeEnum.Next(1, mediaTypes, IntPtr.Zero));

                while (mediaTypes.Length > 0 && mediaTypes[0] != null)
                {

                    Marshal.PtrToStructure(mediaTypes[0].formatPtr, videoFormatData);
                    DsUtils.FreeAMMediaType(mediaTypes[0]);

                    if (videoFormatData.BmiHeader.Size > 0 && videoFormatData.BmiHeader.BitCount > 0)
                    {
                        double frameRate = 0;
                        // AvgTimePerFrame is in 100-nanosecond units, so 333333 gives 10000000 /
                        // 333333 ≈ 30.00 frames per second. A zero value leaves the rate at 0.
                        if (videoFormatData.AvgTimePerFrame > 0)
                            frameRate = 10000000.0 / videoFormatData.AvgTimePerFrame;
                        // The rate is stored as text with two decimals, for example "30.00" or
                        // "0.00". A negative height is passed through unchanged.
                        res.Add(new VideoOption(new System.Drawing.Size(videoFormatData.BmiHeader.Width, videoFormatData.BmiHeader.Height), $"{frameRate:0.00}", 16));
                    }

                    // Next iteration...
                    ThrowIfFail("mediaTypeEnum.Next loop", mediaTypeEnum.Next(1, mediaTypes, IntPtr.Zero));
                }
                Marshal.ReleaseComObject(mediaTypeEnum);
                Marshal.ReleaseComObject(videoOutputPin);
                Marshal.ReleaseComObject(sourceFilter);
                Marshal.ReleaseComObject(graph);
                
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            return res;
        }

        /// <summary>
        /// HRESULTs below zero are failures. S_OK (0) and S_FALSE (1) both pass, so an enumerator
        /// that returns S_FALSE at its end does not throw.
        /// </summary>
        private static void ThrowIfFail(string method, int hr)
        {
            if (hr < 0)
            {
                throw new Exception(method + " failed with error code " + hr);
            }
        }
    }
}

// Part of the DirectShow stand-in. Mono's Marshal.ReleaseComObject refuses every object that is not
// a real COM object, and the stand-in's objects are plain managed ones. These classes stand in the
// namespaces where the code's calls find them first (VideoStream's and Dshow's plain Marshal,
// AudioStream's System.Runtime.InteropServices.Marshal). They pass each call on to the framework's
// Marshal, except that ReleaseComObject releases a stand-in object itself.
using System;
using DirectShowLib;
using Framework = System.Runtime.InteropServices.Marshal;

namespace AgentService.ExternalStreams
{
    public class Marshal
    {
        protected Marshal() { }

        public static IntPtr AllocCoTaskMem(int cb) => Framework.AllocCoTaskMem(cb);

        public static void FreeCoTaskMem(IntPtr ptr) => Framework.FreeCoTaskMem(ptr);

        public static void PtrToStructure(IntPtr ptr, object structure) => Framework.PtrToStructure(ptr, structure);

        public static object PtrToStructure(IntPtr ptr, Type structureType) => Framework.PtrToStructure(ptr, structureType);

        public static void Copy(IntPtr source, byte[] destination, int startIndex, int length) => Framework.Copy(source, destination, startIndex, length);

        public static int ReleaseComObject(object o)
        {
            if (o.GetType().Assembly != typeof(FilterGraph).Assembly)
                return Framework.ReleaseComObject(o);
            (o as IMediaControl)?.Stop();
            return 0;
        }
    }
}

namespace AgentService.ExternalStreams.System.Runtime.InteropServices
{
    public class Marshal : ExternalStreams.Marshal { }
}

namespace AgentService.Code
{
    public class Marshal : ExternalStreams.Marshal { }
}

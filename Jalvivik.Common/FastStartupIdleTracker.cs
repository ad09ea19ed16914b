/*
 * Wraps two native exports that start and stop an idle tracker, handing the start export a managed
 * callback as a C function pointer. Start and Stop each return the native result, or log the
 * exception and return false if the call throws.
 */
using System;
using System.Runtime.InteropServices;

namespace Jalvivik.Common
{
    public class FastStartupIdleTracker
    {
        /// <summary>
        /// Cdecl here must match how the native side invokes the callback, or the stack is
        /// unbalanced on return.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void Callback();

        const string DllFilePath = "Common.dll";

        [DllImport(DllFilePath, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "StartFastStartupIdleTracker")]
        private static extern bool _StartFastStartupIdleTracker([In][MarshalAs(UnmanagedType.FunctionPtr)] Callback cbk);

        [DllImport(DllFilePath, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "StopFastStartupIdleTracker")]
        private static extern bool _StopFastStartupIdleTracker();

        public static bool Start(Callback callback)
        {
            bool ret = true;
            try
            {
                // The delegate is only kept alive for this call, so the caller must hold a
                // reference while native code may still invoke it.
                ret = _StartFastStartupIdleTracker(callback);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception - ", ex, false);
                ret = false;
            }

            return ret;
        }

        public static bool Stop()
        {
            bool ret = true;
            try
            {
                ret = _StopFastStartupIdleTracker();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception - ", ex, false);
                ret = false;
            }

            return ret;
        }
    }
}

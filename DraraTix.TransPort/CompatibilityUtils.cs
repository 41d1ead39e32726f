using System;
using System.Threading;

namespace DraraTix.TransPort
{
    internal class CompatibilityUtils
    {
        #region IAsyncResult weirdness

        /// <summary>
        /// Use to set the SafeWaitHandle Handle property without actually exposing the objects public members to the public API.
        /// </summary>
        internal static void SetWaitHandleHandle(ref WaitHandle waitHandle, IntPtr handle)
        {
            waitHandle.Handle = handle;
        }

        internal static IntPtr GetWaitHandleHandle(WaitHandle waitHandle)
        {
            return waitHandle.Handle;
        }

        /// <summary>
        /// Stores the handle in the NativeOverlapped event field.
        /// </summary>
        internal static void SetEventHandleHandle(ref NativeOverlapped ol, WaitHandle waitHandle)
        {
            ol.EventHandle = waitHandle.Handle;
        }
#endregion
}
}

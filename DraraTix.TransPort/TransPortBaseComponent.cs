using System;
using System.ComponentModel;

namespace DraraTix.TransPort
{
    public abstract class TransPortBaseComponent : Component
    {
        /// <summary>
        /// Caches the design-mode probe result; null means the probe has not run yet.
        /// </summary>
        private bool? designMode = null;
        protected const string DATAPACKETMATCH_EXCEPTION = "Exception occurred in the application's WinsockPort.DataPacketMatch " +
                                                           "delegate/event handler. See InnerException for details.";

        protected TransPortBaseComponent()
        { }

        public string About
        {
            // Reads the version from the assembly that contains this class.
            get { return String.Format("{0} {1}", "TransPortCF2006", typeof(TransPortBaseComponent).Assembly.GetName().Version); }
        }

        internal bool DesignMode
        {
            get
            {
                if (!designMode.HasValue)
                {
                    try
                    {
                        // Calls a native import with a zero handle just to see whether its library
                        // loads; only DllNotFoundException marks design mode, while any other
                        // exception escapes and leaves the cache null so the next read probes
                        // again.
                        DLLImports.CloseHandle(IntPtr.Zero);
                        designMode = false;
                    }
                    catch (DllNotFoundException)
                    { designMode = true; }
                }
                return designMode.Value;
            }
        }
    }
}

using System;
using System.Threading;
using System.Net.Sockets;

namespace DraraTix.TransPort
{
    /// <summary>
    /// Manages the state associated with an asynchronous request.
    /// </summary>
    internal abstract class AsyncRequest : IAsyncResult
    {
        object _Owner;
		internal object _Result = null;
        internal bool _CompletedAsynchronously = false;
        internal bool _Completed = false;
        AsyncCallback _AsyncCallback;
        object _StateObject;
        // We use a WaitHandle under the covers because it can be a limited
        // resource. If no one asks for a WaitHandle, then we don't need to
        // create one and keep it around.
        WaitHandle _WaitHandle;
        readonly object _WaitHandleLock = new object();

        // Async function to be executed
        public abstract void Execute();
        public abstract void ExecuteO( object o );

        // Constructor builds request context
        public AsyncRequest(object owner, AsyncCallback asyncCallback, object stateObject ) {
            _Owner = owner;
            _AsyncCallback      = asyncCallback;
            _StateObject            = stateObject;
        }

        public object Owner {
            get {
                return _Owner;
            }
        }

        /// <summary>
        /// Blocks until Complete has run, then hands back whatever result was stored; a request
        /// completed without a result yields null.
        /// </summary>
        public object WaitForCompletion()
        {
            if (!IsCompleted) {
                // We want to wait to get the completion information
                AsyncWaitHandle.WaitOne();
            }
            return _Result;
        }

        internal void Complete(bool asyncCompletion) {
            Complete(asyncCompletion, null);

        }
        /// <summary>
        /// Stores the result before signalling the event, so a thread released by WaitOne reads the
        /// final value. The event is set only if a caller has already asked for AsyncWaitHandle.
        /// </summary>
        internal void Complete(bool asyncCompletion, object result) {
            _CompletedAsynchronously = asyncCompletion;
            lock (_WaitHandleLock) {
                _Completed = true;
                _Result = result;
                if (_WaitHandle != null) {
                    ((ManualResetEvent)_WaitHandle).Set();
                }
            }
        }


        // IAsyncResult interface Async Callback wrapper
        public void InvokeCallback(bool asyncCompletion)
        {
            InvokeCallback(asyncCompletion, null);
        }

        /// <summary>
        /// Completion happens first, so the callback already sees IsCompleted true and Result set
        /// when it runs.
        /// </summary>
        public void InvokeCallback(bool asyncCompletion, object result)
        {
            Complete(asyncCompletion, result);

            if (_AsyncCallback != null) {
                _AsyncCallback(this);
            }
        }

        //
        // Asynchronous result interface
        //
        public object  AsyncState {
            get {
                return _StateObject;
            }
        }

        /// <summary>
        /// The opposite of the flag passed to Complete as asyncCompletion.
        /// </summary>
        public bool CompletedSynchronously {
            get {
                return !_CompletedAsynchronously;
            }
        }

        /// <summary>
        /// Created lazily and never reset; one first requested after Complete has run starts
        /// signalled.
        /// </summary>
        public WaitHandle AsyncWaitHandle {
            get {
                lock (_WaitHandleLock) {
                    if (_WaitHandle == null) {
                        _WaitHandle = new ManualResetEvent(_Completed);
                    }
                }
                return _WaitHandle;
            }
        }

		public bool IsCompleted {
			get {
				return _Completed;
			}
		}


        public object Result {
            get {
                return _Result;
            }
        }
    }
}

/*
 * Provides a base class for asynchronous requests and a set of attribute and handle helpers. A
 * subclass supplies Execute and ExecuteO. The work it runs calls InvokeCallback or Complete to
 * store the result, mark completion and wake any waiter. Callers block in WaitForCompletion or
 * poll IsCompleted. The completion flag, the result and the lazily created ManualResetEvent are
 * shared between the completing thread and waiters. The file also declares attribute classes whose
 * constructors keep no arguments, and helpers that read or assign a WaitHandle's native handle.
 */
using System;
using System.Threading;

namespace DraraTix.TransPort
{
	#region AsyncResult class -- this class is the async method return type
	internal abstract class AsyncRequest : IAsyncResult 
	{
		private object _Owner;
		private AsyncCallback _AsyncCallback;
		private object _StateObject;
		private WaitHandle _WaitHandle;
		/// <summary>
		/// Guards both the lazy creation of _WaitHandle and the setting of the completion flag, so
		/// neither can race the other.
		/// </summary>
		private readonly object _WaitHandleLock = new object();

		internal object _Result = null;
		internal bool _CompletedAsynchronously = false;
		internal bool _Completed = false;
		
		public AsyncRequest(object owner, AsyncCallback asyncCallback, Object stateObject)
		{
			_Owner = owner;
			_AsyncCallback = asyncCallback;
			_StateObject = stateObject;
		}

		public object Owner
		{
			get
			{
				return _Owner;
			}
		}

		public Object WaitForCompletion()
		{
			if (!IsCompleted)
			{
				// The wait handle is created lazily, already signaled if the request has
				// completed, so a completion between the IsCompleted check and this call
				// is not missed.
				AsyncWaitHandle.WaitOne();
			}
			return _Result;
		}

		internal void Complete(bool asyncCompletion)
		{
			Complete(asyncCompletion, null);
		}

		/// <summary>
		/// The flag, the result and the signal are set under the same lock as handle creation. A
		/// handle created earlier is signaled here, and a handle created later starts signaled, so
		/// no waiter is left blocked.
		/// </summary>
		internal void Complete(bool asyncCompletion, object result)
		{
			_CompletedAsynchronously = asyncCompletion;
			lock (_WaitHandleLock)
			{
				_Completed = true;
				_Result = result;
				if (_WaitHandle != null)
				{
					((ManualResetEvent)_WaitHandle).Set();
				}
			}
		}

		public void InvokeCallback(bool asyncCompletion)
		{
			InvokeCallback(asyncCompletion, null);
		}

		public void InvokeCallback(bool asyncCompletion, Object result)
		{
			// Completion happens before the callback and outside the lock, so the callback sees
			// IsCompleted true and can call WaitForCompletion or read Result without blocking.
			Complete(asyncCompletion, result);
			if (_AsyncCallback != null)
			{
				_AsyncCallback(this);
			}
		}

        public abstract void Execute();
		public abstract void ExecuteO(object o);

		#region IAsyncResult Members

		public Object AsyncState
		{
			get
			{
				return _StateObject;
			}
		}

		public bool CompletedSynchronously
		{
			get
			{
				return _CompletedAsynchronously;
			}
		}

		public WaitHandle AsyncWaitHandle
		{
			get
			{
				lock (_WaitHandleLock)
				{
					if (_WaitHandle == null)
					{
						// The event starts signaled if Complete already ran. For example, a caller
						// asking for the handle after completion gets an event that WaitOne passes
						// at once.
						_WaitHandle = new ManualResetEvent(_Completed);
					}
				}
				return (WaitHandle)_WaitHandle;
			}
		}

		public bool IsCompleted
		{
			get
			{
				return _Completed;
			}
		}

		public Object Result
		{
			get
			{
				return _Result;
			}
		}
		#endregion
		
	}
	#endregion

	#region COMPAT ISSUES
	/// <summary>
	/// These attributes take their arguments and store none of them; only MarshalAsAttribute and
	/// NotifyParentProperty hold fields.
	/// </summary>
	internal class BrowsableAttribute : System.Attribute {internal BrowsableAttribute(bool browsable){}}
	internal class CategoryAttribute : System.Attribute {internal CategoryAttribute(string category){}}
	internal class DescriptionAttribute : System.Attribute {internal DescriptionAttribute(string description){}}
	internal class ToolboxItemAttribute : System.Attribute {internal ToolboxItemAttribute(bool defaultType){}}
	internal class ToolboxBitmapAttribute : System.Attribute 
	{
		internal ToolboxBitmapAttribute(System.Type t, string name){}
		internal ToolboxBitmapAttribute(System.Type t){}
	}
	internal class DesignerSerializationVisibilityAttribute : System.Attribute
	{
		internal DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility visibility) {}
	}
	internal class SerializableAttribute : System.Attribute {internal SerializableAttribute(){}}
	internal class RefreshPropertiesAttribute : System.Attribute
	{
		internal RefreshPropertiesAttribute(RefreshProperties refresh){}
	}
	internal class DefaultEventAttribute : System.Attribute
	{
		internal DefaultEventAttribute(string name){}
	}
	internal class DesignOnlyAttribute : System.Attribute
	{
		internal DesignOnlyAttribute(bool isDesignOnly){}
	}
	internal class MarshalAsAttribute : System.Attribute 
	{
		internal MarshalAsAttribute(UnmanagedType unmanagedType)
		{
			SizeConst = 0; 
		}
		public int SizeConst = 0;
		public UnmanagedType unmanagedType = UnmanagedType.ByValArray;
	}
	internal class NotifyParentProperty : System.Attribute
	{
		public bool NotifyParent;
		internal NotifyParentProperty(bool notifyParent)
		{
			NotifyParent = notifyParent;
		}
	}

	internal class CompatibilityUtils 
	{
		internal static void SetWaitHandleHandle(ref WaitHandle waitHandle, IntPtr handle)
		{
			waitHandle.Handle = handle;
		}

		internal static IntPtr GetWaitHandleHandle(WaitHandle waitHandle)
		{
			return waitHandle.Handle;
		}
	}
	#endregion
}

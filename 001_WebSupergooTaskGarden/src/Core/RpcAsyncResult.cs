using System;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace WebSupergoo.TaskGarden.Core
{
	/// <summary>
	/// A call begun in a worker process: the ticket to collect its result with, and the event the
	/// worker sets when the result is ready.
	/// </summary>
	sealed class RpcAsyncResult : IAsyncResult, IDisposable
	{
		SafeWaitHandle _handle;
		int _ticket;
		WaitHandle _waitHandle;

		public RpcAsyncResult(SafeWaitHandle handle, int ticket)
		{
			_handle = handle;
			_ticket = ticket;
			_waitHandle = new EventHandle(handle);
		}

		public object AsyncState { get { return _ticket; } }

		public WaitHandle AsyncWaitHandle { get { return _waitHandle; } }

		public bool CompletedSynchronously { get { return false; } }

		public bool IsCompleted { get { return _waitHandle.WaitOne(0); } }

		public SafeWaitHandle NativeHandle { get { return _handle; } }

		public void Dispose()
		{
			_handle.Close();
		}

		sealed class EventHandle : WaitHandle
		{
			public EventHandle(SafeWaitHandle handle)
			{
				SafeWaitHandle = handle;
			}
		}
	}
}

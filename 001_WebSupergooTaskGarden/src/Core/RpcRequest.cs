/*
 * Carries one request to the worker: the protocol, plus a qualified method name with its
 * arguments, a ticket number, or the requestor's process handle. Custom serialization stores these
 * under short fixed keys.
 */
using System;
using System.Runtime.Serialization;
using System.Security;
using System.Text;
using WebSupergoo.TaskGarden.Windows;

namespace WebSupergoo.TaskGarden.Core
{
	[Serializable]
	sealed class RpcRequest : ISerializable
	{
		public string QualifiedMethodName;
		public object[] Args;
		public RequestProtocol Protocol;
		public int TicketNumber;
		public SafeProcessHandle RequestorProcessHandle;

		public RpcRequest()
		{
		}

		[SecuritySafeCritical]
		public RpcRequest(SerializationInfo info, StreamingContext context)
		{
			QualifiedMethodName = info.GetString(S._("MN"));
			Args = (object[])info.GetValue(S._("A"), typeof(object[]));
			Protocol = (RequestProtocol)info.GetInt32(S._("P"));
			TicketNumber = info.GetInt32(S._("T"));

			// The handle travels as a raw Int64, with 0 meaning none. The receiving side wraps a
			// non-zero value in a handle that it owns and will close.
			var handle = info.GetInt64(S._("RPH"));
			if (handle != 0)
				RequestorProcessHandle = new SafeProcessHandle(new IntPtr(handle), true);
		}

		[SecurityCritical]
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue(S._("MN"), QualifiedMethodName);
			info.AddValue(S._("A"), Args);
			info.AddValue(S._("P"), (int)Protocol);
			info.AddValue(S._("T"), TicketNumber);

			if (RequestorProcessHandle == null)
				info.AddValue(S._("RPH"), 0);
			else
				info.AddValue(S._("RPH"), RequestorProcessHandle.DangerousGetHandle().ToInt64());
		}
	}
}

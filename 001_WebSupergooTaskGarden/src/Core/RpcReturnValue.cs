/*
 * Carries one call's outcome between the processes: a Failed status with its exception, or a
 * Success status with the return value and, when present, the out parameter values.
 */
using System;

namespace WebSupergoo.TaskGarden.Core
{
	[Serializable]
	sealed class RpcReturnValue
	{
		public RpcStatus Status;
		public Exception Exception;
		public object ReturnValue;
		public object[] OutArgs;

		public RpcReturnValue()
		{
		}

		public static RpcReturnValue FromException(Exception exc)
		{
			var rv = new RpcReturnValue();
			rv.Status = RpcStatus.Failed;
			rv.Exception = exc;

			return rv;
		}

		public static RpcReturnValue FromObject(object obj)
		{
			var rv = new RpcReturnValue();
			rv.Status = RpcStatus.Success;
			rv.ReturnValue = obj;

			return rv;
		}
	}
}

using System;
using System.Reflection;

namespace WebSupergoo.TaskGarden.Core
{
	/// <summary>
	/// Calls the target directly in the current process (RunIn.CurrentProcess).
	/// </summary>
	sealed class InProcCaller : ICaller
	{
		Type _type;
		object _target;

		public InProcCaller(Type type)
		{
			_type = type;
		}

		/// <summary>
		/// Kept for the callers' sake; a call in this process is never timed out.
		/// </summary>
		public int? Timeout { get; set; }

		public void Start()
		{
			_target = Activator.CreateInstance(_type);
		}

		/// <summary>
		/// An exception thrown by the target reaches the caller inside a TargetInvocationException,
		/// as it does from RpcCaller.
		/// </summary>
		public object Call(MethodBase method, params object[] parameters)
		{
			return method.Invoke(_target, parameters);
		}

		public void Dispose()
		{
			var disposable = _target as IDisposable;
			if (disposable != null)
				disposable.Dispose();
		}
	}
}

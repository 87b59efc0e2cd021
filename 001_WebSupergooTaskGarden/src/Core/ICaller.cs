using System;
using System.Reflection;
using WebSupergoo.TaskGarden.Core;
using System.IO.Pipes;
using WebSupergoo.TaskGarden.EnvironmentSpecific;

namespace WebSupergoo.TaskGarden.Core {
	interface ICaller : IDisposable {
		/// <summary>
		/// Gets or sets the timeout value.
		/// </summary>
		Nullable<int> Timeout { get; set; }
		/// <summary>
		/// Start is meant to be called before Call.
		/// </summary>
		void Start();
		/// <summary>
		/// Parameters are passed positionally to the given method; a null Timeout means none is
		/// set.
		/// </summary>
		object Call(MethodBase method, params object[] parameters);
	}
}

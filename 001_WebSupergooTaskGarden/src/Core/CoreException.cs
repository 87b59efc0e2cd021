using System;
using System.Runtime.Serialization;

namespace WebSupergoo.TaskGarden.Core
{
	/// <summary>
	///  Represents an error raised by the library itself rather than by a target object.
	/// </summary>
	[Serializable]
	public class CoreException: Exception
	{
		public CoreException(string message): base(message)
		{
		}

		public CoreException(string message, Exception inner): base(message, inner)
		{
		}

		protected CoreException(SerializationInfo info, StreamingContext context): base(info, context)
		{
		}
	}
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Security;

namespace WebSupergoo.TaskGarden
{
	/// <summary>
	///  Thrown by a Pool when every try of a call has failed; it holds the exception of each try.
	/// </summary>
	[Serializable]
	public class CollectiveException: Exception
	{
		private readonly List<Exception> _exceptions = new List<Exception>();

		public CollectiveException(): base("Every try of the call failed; see Exceptions for each one.")
		{
		}
		protected CollectiveException(SerializationInfo info, StreamingContext context): base(info, context)
		{
			_exceptions = (List<Exception>) info.GetValue("exceptions", typeof(List<Exception>));
		}
		/// <summary>
		///  The exception of each failed try, in the order they were made.
		/// </summary>
		public ReadOnlyCollection<Exception> Exceptions
		{
			get { return _exceptions.AsReadOnly(); }
		}
		internal void Add(Exception exception)
		{
			_exceptions.Add(exception);
		}
		[SecurityCritical]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("exceptions", _exceptions);
		}
	}
}

using System;
using System.Runtime.Serialization;
using System.Security;

namespace WebSupergoo.TaskGarden
{
	/// <summary>
	///  Represents an exception that is thrown when the worker process of an instance has ended.
	/// </summary>
	[Serializable]
	public class RemoteProcessTerminatedException: Exception
	{
		/// <summary>
		///  Initializes a new instance of the RemoteProcessTerminatedException class.
		/// </summary>
		public RemoteProcessTerminatedException(): this(null) {}
		/// <summary>
		///  Initializes a new instance of the RemoteProcessTerminatedException class
		///  with a specified reference to the inner exception that is the cause
		///  of this exception.
		/// </summary>
		/// <param name="inner">The exception that is the cause of the current exception,
		/// or a null reference if no inner exception is specified.</param>
		public RemoteProcessTerminatedException(Exception inner): base("The remote process terminated", inner)
		{
		}
		/// <summary>
		///  Initializes a new instance of the RemoteProcessTerminatedException class
		///  with serialized data.
		/// </summary>
		/// <param name="info">The SerializationInfo that holds the serialized object
		///  data about the exception being thrown.</param>
		/// <param name="context">The StreamingContext that contains contextual information
		///  about the source or destination.</param>
		protected RemoteProcessTerminatedException(SerializationInfo info, StreamingContext context): base(info, context)
		{
		}
		/// <summary>
		/// Serializes data into a SerializationInfo object.
		/// </summary>
		/// <param name="info">A SerializationInfo object containing the information required
		/// to serialize the RemoteProcessTerminatedException instance.</param>
		/// <param name="context">A StreamingContext structure containing the source and destination
		/// of the serialized stream associated with the RemoteProcessTerminatedException. </param>
		[SecurityCritical]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			// No additional data to serialize.
		}
	}
}

using System;
using System.Runtime.Serialization;
using System.Security;

namespace WebSupergoo.TaskGarden
{
	/// <summary>
	///  Represents an exception that is thrown when a method call exceeds the timeout set for a Pool.
	/// </summary>
	[Serializable]
	public class OperationTimedOutException: Exception
	{
		/// <summary>
		///  Initializes a new instance of the OperationTimedOutException class.
		/// </summary>
		public OperationTimedOutException(): this(null) {}
		/// <summary>
		///  Initializes a new instance of the OperationTimedOutException class
		///  with a specified reference to the inner exception that is the cause
		///  of this exception.
		/// </summary>
		/// <param name="inner">The exception that is the cause of the current exception,
		/// or a null reference if no inner exception is specified.</param>
		public OperationTimedOutException(Exception inner): base("The operation timed out", inner)
		{
		}
		/// <summary>
		///  Initializes a new instance of the OperationTimedOutException class
		///  with serialized data.
		/// </summary>
		/// <param name="info">The SerializationInfo that holds the serialized object
		///  data about the exception being thrown.</param>
		/// <param name="context">The StreamingContext that contains contextual information
		///  about the source or destination.</param>
		protected OperationTimedOutException(SerializationInfo info, StreamingContext context): base(info, context)
		{
		}
		/// <summary>
		/// Serializes data into a SerializationInfo object.
		/// </summary>
		/// <param name="info">A SerializationInfo object containing the information required
		/// to serialize the OperationTimedOutException instance.</param>
		/// <param name="context">A StreamingContext structure containing the source and destination
		/// of the serialized stream associated with the OperationTimedOutException. </param>
		[SecurityCritical]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// This class has no fields of its own, so only the base data is written. The
			// serialization constructor likewise only calls the base. A subclass that adds fields
			// must override both and call the base first.
			base.GetObjectData(info, context);
			// No additional data to serialize.
		}
	}
}

using System;
using System.Runtime.Serialization;

namespace WebSupergoo.TaskGarden
{
	/// <summary>
	///  The exception that is thrown when an attempt is made to create a named pipe server
	///  and the pipe already exists and is in some way running.
	/// </summary>
	[Serializable]
	class NamedPipeAlreadyExistsException: Exception
	{
		/// <summary>
		/// Kept apart from the message so that callers can read the name. A null pipeName still
		/// builds the message " already exists".
		/// </summary>
		private string _pipeName;
		
		/// <summary>
		///  Initializes a new instance of the NamedPipeAlreadyExistsException class.
		/// </summary>
		/// <param name="pipeName">The name of the pipe that already exists.</param>
		public NamedPipeAlreadyExistsException(string pipeName): this(pipeName, null)
		{
		}
		/// <summary>
		///  Initializes a new instance of the NamedPipeAlreadyExistsException class
		///  with a specified error message and a reference to the inner exception that
		///  is the cause of this exception.
		/// </summary>
		/// <param name="pipeName">The name of the pipe that already exists.</param>
		/// <param name="inner">The exception that is the cause of the current exception,
		/// or a null reference if no inner exception is specified.</param>
		public NamedPipeAlreadyExistsException(string pipeName, Exception inner):
			base(pipeName + " already exists", inner)
		{
			// For example, pipeName "Jobs" gives the message "Jobs already exists".
			_pipeName = pipeName;
		}
		/// <summary>
		///  Initializes a new instance of the NamedPipeAlreadyExistsException class
		///  with serialized data.
		/// </summary>
		/// <param name="info">The SerializationInfo that holds the serialized object
		///  data about the exception being thrown.</param>
		/// <param name="context">The StreamingContext that contains contextual information
		///  about the source or destination.</param>
		protected NamedPipeAlreadyExistsException(SerializationInfo info, StreamingContext context): base(info, context)
		{
			// The key must match the one written in GetObjectData, or reading the exception back
			// fails.
			_pipeName = info.GetString("pipeName");
		}
		/// <summary>
		/// Serializes data into a SerializationInfo object.
		/// </summary>
		/// <param name="info">A SerializationInfo object containing the information required
		/// to serialize the NamedPipeAlreadyExistsException instance.</param>
		/// <param name="context">A StreamingContext structure containing the source and destination
		/// of the serialized stream associated with the NamedPipeAlreadyExistsException. </param>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			// Written beside the base data so the pipe name survives serialization. The key
			// "pipeName" must stay the same as the one read in the serialization constructor.
			info.AddValue("pipeName", _pipeName);
		}
	}
}

/*
 * Defines the exception raised when no valid license is present, with a fixed message and an
 * optional inner exception.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace WebSupergoo.TaskGarden
{
    /// <summary>
    /// Thrown when an instance is created without a valid license.
    /// </summary>
    [Serializable]
    public class InvalidLicenseException : Exception
    {
        /// <summary>
        /// Chains to the inner-exception constructor with null, so the message is the same fixed
        /// text.
        /// </summary>
        public InvalidLicenseException() : this(null)
        {
        }

        public InvalidLicenseException(Exception inner) : base("The license is not valid.", inner)
        {
        }

        protected InvalidLicenseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Adds no state of its own.
            base.GetObjectData(info, context);
        }
    }
}

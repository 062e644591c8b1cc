using System;
using Obrotro.Portica.Sdk;

namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// A configuration load, update or read that failed, with the reason.
    /// </summary>
    public class ConfigurationException : Exception
    {
        public enum ReasonEnum
        {
            InternalError,
            LockTimeout,
            OutOfSequenceUpdateRejected,
            SchemaValidationFailed,
            XmlNotWellFormed,
        }

        public ConfigurationException(ReasonEnum reason)
            : this(reason, reason.ToString())
        {
        }

        public ConfigurationException(ReasonEnum reason, string message)
            : base(message)
        {
            Reason = reason;
        }

        public ReasonEnum Reason { get; private set; }

        /// <summary>
        /// The SDK fault for this failure: a rejected out-of-sequence update was trumped by a
        /// newer one; invalid XML is reported as a schema failure.
        /// </summary>
        public ConfigurationError ConvertToConfigError()
        {
            ConfigurationError.ErrorReason reason;
            switch (Reason)
            {
                case ReasonEnum.OutOfSequenceUpdateRejected:
                    reason = ConfigurationError.ErrorReason.UpdateTrumpedAndDiscarded;
                    break;
                case ReasonEnum.SchemaValidationFailed:
                case ReasonEnum.XmlNotWellFormed:
                    reason = ConfigurationError.ErrorReason.SchemaValidationFailed;
                    break;
                default:
                    reason = ConfigurationError.ErrorReason.InternalError;
                    break;
            }
            return new ConfigurationError(reason, Message);
        }
    }
}

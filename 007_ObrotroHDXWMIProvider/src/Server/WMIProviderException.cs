using System;
namespace Obrotro.HDX.WMI.Provider.Server
{
    /// <summary>
    /// WMIProviderException (internal)
    /// </summary>
    internal class WMIProviderException : Exception
    {
        /// <summary>
        /// WMIProviderException (internal) ctor
        /// </summary>
        internal WMIProviderException() { }

        /// <summary>
        /// WMIProviderException (internal) ctor
        /// </summary>
        /// <param name="message">Message</param>
        internal WMIProviderException(string message) : base(message) { }


        /// <summary>
        /// WMIProviderException (internal) ctor
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="inner">Exception</param>
        internal WMIProviderException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// WMIProviderException (internal) ctor
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="errorCode">Error code</param>
        internal WMIProviderException(string message, int errorCode) : base(message)
        {
            // The code is kept in HResult rather than in a separate field, so ErrorCode reads it
            // back from there.
            base.HResult = errorCode;
        }


        /// <summary>
        /// WMIProviderException (internal) ctor
        /// </summary>
        /// <param name="errorCode">Error code</param>
        internal WMIProviderException(int errorCode) : this(null, errorCode)
        {
            // The chained call passes a null message, so Message falls back to the default text
            // that Exception supplies.
            base.HResult = errorCode;
        }

        /// <summary>
        /// Error code of the Exception
        /// </summary>
        internal int ErrorCode
        {
            get
            {
                // Constructors without an error code leave the base default HResult in place, so
                // this returns that default rather than zero.
                return base.HResult;
            }
        }
    }
}

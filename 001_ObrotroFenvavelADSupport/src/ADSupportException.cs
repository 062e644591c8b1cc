using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

using System.Globalization;

namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>
    /// Exception class for the ADSupport library.
    /// </summary>
    public class ADSupportException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the ADSupportException class 
        /// with a specified error code and without any accompanying inner exception
        /// </summary>
        /// <param name="error">Error code</param>
        public ADSupportException(ADSupportError error) : this(error, String.Empty, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the ADSupportException class 
        /// with a specified error code and inner exception
        /// </summary>
        /// <param name="error">Error code</param>
        /// <param name="innerException">Original exception</param>
        public ADSupportException(ADSupportError error, Exception innerException) : this(error, String.Empty, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the ADSupportException class 
        /// with a specified error code, LDAP distinguished name of the object for which this error is being reported,
        /// and inner exception
        /// </summary>
        /// <param name="error">Error code</param>
        /// <param name="objectDn">LDAP dn of the object for which this exception is raised</param>
        /// <param name="innerException">Original exception</param>
        public ADSupportException(ADSupportError error, string objectDn, Exception innerException) : base(null, innerException)
        {
            // The error code is the primary identity of the exception; the base message is passed
            // as null because Message is overridden and builds its text from these fields instead.
            m_error = error;
            // May be empty when no object is known; Message then reports the error as on an
            // unknown object rather than printing a blank name.
            m_objectDn = objectDn;
        }


        /// <summary>
        /// Gets the ADSupportError value, describing the error of this exception.
        /// </summary>
        public ADSupportError Error
        {
            get
            {
                return m_error;
            }
        }
       
        /// <summary>
        /// Gets an underlying COM error code of this exception.
        /// None, if this exception has no underlying COM error exception
        /// </summary>
        public int? ComErrorCode
        {
            get
            {
                // Only a COMException wrapped directly as the inner exception is recognised; any
                // other inner exception, or one nested deeper, yields null here.
                if (InnerException != null)
                {
                    COMException comExcep = InnerException as COMException;
                    if (comExcep != null)
                    {
                        return comExcep.ErrorCode;
                    }
                }
                return null;
            }
        }
        
        /// <summary>
        /// Gets a message that describes the current exception
        /// </summary>
        public override string Message
        {
            get
            {
                string comErrorCodeMessage = null;
                // When there is no COM code the format argument stays null, and String.Format
                // renders a null argument as an empty string, so the COM line is simply omitted.
                if (ComErrorCode != null)
                {
                    // The code is printed in hexadecimal so it can be matched against HRESULT
                    // values; for example an ERROR_NO_SUCH_DOMAIN failure prints as 8007054B.
                    comErrorCodeMessage = String.Format(CultureInfo.InvariantCulture, "\nCOM Error Code : {0:X}", ComErrorCode);
                }
                if (string.IsNullOrEmpty(m_objectDn))
                {
                    return String.Format(CultureInfo.InvariantCulture, "Error: {0} on unknown object{1}", m_error, comErrorCodeMessage);
                }
                else
                {
                    return String.Format(CultureInfo.InvariantCulture, "Error: {0} on {1}{2}", m_error, m_objectDn, comErrorCodeMessage);
                }
            }
        }

        private ADSupportError m_error;
        private string m_objectDn;
    }
}

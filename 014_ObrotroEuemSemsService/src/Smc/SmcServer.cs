/*
 * Wraps the native SMC library as the service's SMC provider. Construction asks the library which
 * version it supports and throws an SmcException on any non-success code. Each session request
 * then builds an SmcSession carrying the shared tracer, that queried version and the caller's
 * session id. SmcException builds its message from the failed API name and error code using
 * invariant culture.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Globalization;

using Obrotro.Diagnostics;

using Obrotro.Euem.Sems.Library;

namespace Obrotro.Euem.Sems.Service.Smc
{
    [Serializable]
    public class SmcException : Exception
    {
        internal SmcException(string api, SmcErrorCode errorCode) : base(string.Format(CultureInfo.InvariantCulture, "SMC dll call {0} failed with error code {1}", api, errorCode))
        {
        }

        public SmcException( string msg )
            : base(msg)
        {
        }

        public SmcException( string msg, Exception innerException )
            : base(msg, innerException)
        {
        }

        protected SmcException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public SmcException()
            : base()
        {
        }
    }

    public class SmcServer : ISemsExternalSmcProvider
    {
        static class NativeMethods
        {
            [DllImport("ctxsmcapi.dll", PreserveSig = true)]
            public static extern int CtxSmcGetVersionSupported(out uint pVersionSupported, out uint pFeaturesSupported);
        }

        internal const int MAX_VCS = 32;

        uint                dllVersion;
        Trace trace;

        public SmcServer(Trace trace)
        {
            this.trace = trace;

            uint featuresSupported;

            SmcErrorCode errorCode = (SmcErrorCode)NativeMethods.CtxSmcGetVersionSupported(out this.dllVersion, out featuresSupported);

            // Any code other than ERROR_SUCCESS aborts construction, so a provider object never
            // exists without a queried dllVersion.
            if (errorCode != SmcErrorCode.ERROR_SUCCESS)
            {
                throw new SmcException("GetVersionSupported", errorCode);
            }
        }

        #region ISemsExternalSmcProvider Members

        /// <summary>
        /// Each call returns a new SmcSession and nothing is cached, so two calls with the same id
        /// yield distinct objects.
        /// </summary>
        public ISmcSession GetSmcSession(uint sessionId)
        {
            return (new SmcSession(this.trace, dllVersion, sessionId));
        }

        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Obrotro.Diagnostics;

namespace Obrotro.Fenvavel.DorraZo.Config
{
    /// <summary>
    /// Class that wraps HTTP API calls.
    /// </summary>
    public class HttpApi : IDisposable
    {
        private bool initialized;

        #region Initialization and Cleanup

        /// <summary>
        /// Calls the Initialize method to initialize HTTPAPI.
        /// </summary>
        public HttpApi()
        {
            Initialize();
        }

        /// <summary>
        /// Finalizes an instance of the HttpApi class.
        /// </summary>
        ~HttpApi()
        {
            Dispose(false);
        }

        /// <summary>
        /// Perform initialization for HTTP API calls.
        /// </summary>
        private void Initialize()
        {
            // Every public method calls Initialize, so HttpInitialize runs once per instance until
            // Dispose clears the flag.
            if (!initialized)
            {
                ExceptionWrapper(NativeMethods.Initialize);
                // The flag is set only after HttpInitialize returns zero, since ExceptionWrapper
                // throws on any other result.
                initialized = true;
            }
        }
        #endregion Initialization and Cleanup

        /// <summary>
        /// Wrapper method for HTTP API calls to optionally throw a
        /// Win32Exception.
        /// </summary>
        /// <param name="operation">Method that is wrapped.</param>
        private static void ExceptionWrapper(CallWrapper operation)
        {
            try
            {
                // Any non-zero return code is turned into a Win32Exception carrying that code, so
                // callers can test NativeErrorCode.
                var result = operation();
                if (result != 0)
                {
                    throw new Win32Exception(Convert.ToInt32(result));
                }
            }
            catch (Win32Exception e)
            {
                Log.TraceMsg(
                    "Operation '{0}' result ({1}) message ({2})",
                    operation.Method, e.NativeErrorCode, e.Message);
                // Rethrowing with a bare throw keeps the original stack trace. The Win32Exception
                // branch comes first so its native code and message are logged rather than the
                // whole exception.
                throw;
            }
            catch (Exception e)
            {
                Log.TraceMsg(
                    "Operation '{0}' exception: {1}", operation.Method, e);
                throw;
            }
        }

        /// <summary>
        /// Reserves a URL. An existing reservation is not an error.
        /// Throws a Win32Exception on failure.
        /// </summary>
        /// <param name="url">URL to reserve.</param>
        /// <param name="sddl">SDDL we are using for the reservation.</param>
        public void ReserveUrl(string url, string sddl)
        {
            CallWrapper operation = null;
            Log.TraceMsg("ReserveUrl(url={0}, sddl={1})", url, sddl);

            Initialize();
            try
            {
                if (operation == null)
                {
                    operation =
                        () => NativeMethods.HttpSetServiceConfigurationWrapper(
                         url,
                         sddl);
                }

                ExceptionWrapper(operation);
            }
            catch (Win32Exception e)
            {
                // AlreadyExists is the only code treated as success. Every other failure
                // propagates to the caller after ExceptionWrapper has logged it.
                if (e.NativeErrorCode != (long)NativeMethods.ErrorCode.AlreadyExists)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes a URL reservation.
        /// Throws a Win32Exception on failure.
        /// </summary>
        /// <param name="url">URL to revoke.</param>
        /// <param name="sddl">SDDL associated with this URL.</param>
        public void RemoveUrlReservation(string url, string sddl)
        {
            Log.TraceMsg("RemoveUrlReservation(url={0}, sddl={1})", url, sddl);

            Initialize();
            ExceptionWrapper(
                () => NativeMethods.HttpDeleteServiceConfigurationWrapper(url,
                    sddl));
        }

        /// <summary>
        /// Removes a set of URL reservations with the same path as the ones in
        ///     the inputUrls.
        /// </summary>
        /// <param name="inputUrls">
        /// List of ComponentUrls. We use the path of these to remove matching
        /// URL reservations.
        /// </param>
        public void RemoveUrlReservations(IList<ComponentUrl> inputUrls)
        {
            // inputUrls must not be null, since Count is read before anything else.
            Log.TraceMsg("RemoveUrlReservations(inputUrls.Count={0})",
                inputUrls.Count);
            Initialize();

            var existingUrls = EnumerateUrlReservations();
            var removedUrls = new HashSet<string>();
            foreach (var componentUrl in inputUrls)
            {
                // Matching is by substring: any reserved URL whose text contains the component's
                // Path is removed, together with the SDDL it was registered under.
                foreach (var existingUrl in existingUrls)
                {
                    if (existingUrl.Key.Contains(componentUrl.Path)
                        && removedUrls.Add(existingUrl.Key))
                    {
                        RemoveUrlReservation(existingUrl.Key, existingUrl.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Reserves a set of URLs.
        /// </summary>
        /// <param name="inputUrls">The list of URLs to reserve.</param>
        /// <param name="sddl">The SDDL we are using for this reservation.</param>
        public void ReserveUrls(IList<ComponentUrl> inputUrls, string sddl)
        {
            Log.TraceMsg("ReserveUrls(inputUrls.Count={0}, sddl={1})",
                inputUrls.Count, sddl);
            Initialize();

            // The reservation list is read once. Removals made in the loops below are dropped from
            // existingUrlsSet; reservations are not added to it, and existingUrls is not updated.
            var existingUrls = EnumerateUrlReservations();
            var existingUrlsSet = new HashSet<string>();
            foreach (var existingUrl in existingUrls)
            {
                // store all the pairs url|sddl for fast searching later.
                existingUrlsSet.Add(existingUrl.Key + "|" + existingUrl.Value);
            }

            foreach (var componentUrl in inputUrls)
            {
                var candidateUrl = componentUrl.Url + "|" + sddl;
                var candidateSecureUrl = String.Empty;
                // candidateSecureUrl stays empty when there is no SslUrl; it is looked up only
                // when SslUrl is set.
                if (componentUrl.SslUrl != null)
                {
                    candidateSecureUrl = componentUrl.SslUrl + "|" + sddl;
                }

                // if not all of the current URLs are in set, remove matching
                // existing reservations and reserve this URL.
                if (!existingUrlsSet.Contains(candidateUrl)
                    || (componentUrl.SslUrl != null
                        && !existingUrlsSet.Contains(candidateSecureUrl)))
                {
                    // Old reservations on this path are removed before reserving because
                    // ReserveUrl ignores AlreadyExists. Without the removal, an entry kept under a
                    // different SDDL would silently stay in place.
                    foreach (var existingUrl in existingUrls)
                    {
                        if (existingUrl.Key.Contains(componentUrl.Path)
                            && existingUrlsSet.Remove(existingUrl.Key + "|" + existingUrl.Value))
                        {
                            RemoveUrlReservation(
                                 existingUrl.Key, existingUrl.Value);
                        }
                    }

                    // The plain URL is always reserved here; the secure one only when SslUrl is
                    // given.
                    ReserveUrl(componentUrl.Url, sddl);
                    if (componentUrl.SslUrl != null)
                    {
                        ReserveUrl(componentUrl.SslUrl, sddl);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the native call EnumerateUrlReservations.
        /// </summary>
        /// <returns>List of URLs and their SDDLs.</returns>
        static IDictionary<string, string> EnumerateUrlReservations()
        {
            IDictionary<string, string> urlsWithSddls = new Dictionary<string, string>();
            try
            {
                // Each query asks for the entry at index token, starting at zero and stepping by
                // one until GetNextUrlAndSddl returns null.
                uint token = 0;
                while (true)
                {
                    var res = NativeMethods.GetNextUrlAndSddl(token);
                    if (res == null)
                    {
                        break;
                    }
                    // Dictionary.Add throws ArgumentException if the same URL prefix comes back
                    // twice; it is logged below and rethrown.
                    urlsWithSddls.Add(res.Value);
                    token++;
                }
            }
            catch (Exception e)
            {
                Log.TraceMsg("GetNextUrl exception: {0}", e);
                throw;
            }

            return urlsWithSddls;
        }

        /// <summary>
        /// Does proper cleanup of the HTTPAPI library.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Does proper cleanup of the HTTPAPI library.
        /// </summary>
        /// <param name="disposing">Flag that indicates whether or
        /// not to dispose managed resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Terminate runs only on explicit Dispose; the finalizer passes false and leaves the
            // native state alone. Exceptions from Terminate are swallowed and its return code is
            // ignored, so Dispose does not throw from here.
            if (disposing && initialized)
            {
                try
                {
                    NativeMethods.Terminate();
                }
                catch (Exception)
                {
                    // Swallow all exceptions seen here as we are trying to
                    // clean up. There isn't
                    // much actionable from the library users to do anyway.
                }

                // Clearing the flag lets a later call to any public method initialize again.
                initialized = false;
            }
        }

        /// <summary>
        /// Static class that follows Microsoft convention and enumerates all
        /// of the Native methods that wrap  the calls to Native methods.
        /// </summary>
        static class NativeMethods
        {
            #region HTTP API Structures
            /// <summary>
            /// Structure that holds the version information for HTTP.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 2)]
            internal struct HTTPAPI_VERSION
            {
                /// <summary>
                /// Two ushort fields passed by value to HttpInitialize; the instance used is
                /// version 1.0.
                /// </summary>
                public ushort HttpApiMajorVersion;
                public ushort HttpApiMinorVersion;

                /// <summary>
                /// Wrapper for HttpInitialize.
                /// </summary>
                /// <param name="majorVersion">The HTTP major
                /// version.</param>
                /// <param name="minorVersion">The HTTP minor
                /// version.</param>
                public HTTPAPI_VERSION(ushort majorVersion,
                    ushort minorVersion)
                {
                    HttpApiMajorVersion = majorVersion;
                    HttpApiMinorVersion = minorVersion;
                }
            }

            /// <summary>
            /// Structure that represents the URLACL key used for set, delete
            /// and query operations
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct HTTP_SERVICE_CONFIG_URLACL_KEY
            {
                [MarshalAs(UnmanagedType.LPWStr)]
                public string UrlPrefix;

                /// <summary>
                /// Constructor for URL ACL key
                /// </summary>
                /// <param name="urlPrefix">The URL we want to use
                /// to make reservation.</param>
                public HTTP_SERVICE_CONFIG_URLACL_KEY(string urlPrefix)
                {
                    UrlPrefix = urlPrefix;
                }
            }

            /// <summary>
            /// Parameter half of a URL reservation: the SDDL is marshalled as a pointer to a
            /// Unicode string.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct HTTP_SERVICE_CONFIG_URLACL_PARAM
            {
                [MarshalAs(UnmanagedType.LPWStr)]
                public string StringSecurityDescriptor;

                /// <summary>
                /// Constructor for URL ACL parameter.
                /// </summary>
                /// <param name="securityDescriptor">The security
                /// descriptor to attach to the reservation.</param>
                public HTTP_SERVICE_CONFIG_URLACL_PARAM(
                    string securityDescriptor)
                {
                    StringSecurityDescriptor = securityDescriptor;
                }
            }

            /// <summary>
            /// Structure to input for queries of the URL ACL Record.
            /// </summary>
            internal struct HTTP_SERVICE_CONFIG_URLACL_QUERY
            {
                /// <summary>
                /// Used with HttpServiceConfigQueryNext, dwToken selects which reservation in the
                /// list the query returns.
                /// </summary>
                public HTTP_SERVICE_CONFIG_QUERY_TYPE QueryDesc;
                public HTTP_SERVICE_CONFIG_URLACL_KEY KeyDesc;
                public uint dwToken; //ULONG
            }

            /// <summary>
            /// Input to set URL ACL Record.
            /// </summary>
            internal struct HTTP_SERVICE_CONFIG_URLACL_SET
            {
                public HTTP_SERVICE_CONFIG_URLACL_KEY KeyDesc;
                public HTTP_SERVICE_CONFIG_URLACL_PARAM ParamDesc;
            }
            #endregion

            #region HTTP API Enums
            /// <summary>
            /// Enum representing the return values from HTTP API calls.
            /// </summary>
            internal enum ErrorCode
            {
                Success = 0,
                InsufficientBuffer = 122,
                AlreadyExists = 183,
                NoMoreItems = 259,
            }

            /// <summary>
            /// Enum of flags to pass into HttpInitialize.
            /// </summary>
            [Flags]
            enum HTTP_INITIALIZE
            {
                Server = 1,
                Config = 2,
            }

            /// <summary>
            /// this is an enum to specify HttpServiceConfigurationType
            /// </summary>
            public enum HTTP_SERVICE_CONFIG_ID
            {
                HttpServiceConfigIPListenList = 0,
                HttpServiceConfigSSLCertInfo,
                HttpServiceConfigUrlAclInfo,
                HttpServiceConfigMax
            }

            /// <summary>
            /// Enum type describing types of queries of the URL ACL.
            /// </summary>
            internal enum HTTP_SERVICE_CONFIG_QUERY_TYPE
            {
                HttpServiceConfigQueryExact,
                HttpServiceConfigQueryNext,
                HttpServiceConfigQueryMax,
            }

            #endregion

            /// <summary>
            /// HTTP API version passed to HttpInitialize.
            /// </summary>
            static readonly HTTPAPI_VERSION version = new HTTPAPI_VERSION(1, 0);

            #region NativeMethod Declarations

            [DllImport("httpapi.dll", SetLastError = true, EntryPoint = "HttpInitialize")]
            internal static extern uint HttpInitialize(
                HTTPAPI_VERSION version,
                uint flags,
                IntPtr reserved);

            [DllImport("httpapi.dll", SetLastError = true, EntryPoint = "HttpTerminate")]
            internal static extern uint HttpTerminate(
                uint flags,
                IntPtr reserved);

            [DllImport(
                "httpapi.dll", SetLastError = true,
                EntryPoint = "HttpSetServiceConfiguration")]
            static extern uint HttpSetServiceConfiguration(
                IntPtr serviceIntPtr,
                HTTP_SERVICE_CONFIG_ID configId,
                IntPtr configInformation,
                int configInformationLength,
                IntPtr overlapped);

            [DllImport(
                "httpapi.dll", SetLastError = true,
                EntryPoint = "HttpDeleteServiceConfiguration")]
            static extern uint HttpDeleteServiceConfiguration(
                IntPtr serviceIntPtr,
                HTTP_SERVICE_CONFIG_ID configId,
                IntPtr configInformation,
                int configInformationLength,
                IntPtr overlapped);

            [DllImport(
                "httpapi.dll", SetLastError = true,
                EntryPoint = "HttpQueryServiceConfiguration")]
            internal static extern uint HttpQueryServiceConfiguration(
                IntPtr serviceIntPtr,
                HTTP_SERVICE_CONFIG_ID configId,
                IntPtr configInformation,
                int configInformationLength,
                IntPtr outputConfigInfo,
                int outputConfigInfoLength,
                [Optional] out int returnLength,
                IntPtr overlapped);

            #endregion

            #region NativeMethod Wrappers

            /// <summary>
            /// Initializes HTTPAPI.
            /// </summary>
            /// <returns>Non-zero on failure. Zero for success.</returns>
            internal static uint Initialize()
            {
                // Only the Config flag is requested; this class makes configuration calls and
                // nothing else.
                return HttpInitialize(
                    NativeMethods.version,
                    Convert.ToUInt32(HTTP_INITIALIZE.Config),
                    IntPtr.Zero);
            }

            /// <summary>
            /// Frees resources associated with HTTPAPI calls.
            /// </summary>
            /// <returns>Non-zero on failure. Zero for success.</returns>
            internal static uint Terminate()
            {
                // Terminate passes the same Config flag that Initialize used, so the two calls
                // pair up.
                return HttpTerminate(
                    Convert.ToUInt32(HTTP_INITIALIZE.Config), IntPtr.Zero);
            }

            public static KeyValuePair<string, string>? GetNextUrlAndSddl(
                uint token)
            {
                HTTP_SERVICE_CONFIG_URLACL_QUERY queryDesc;
                queryDesc = default(HTTP_SERVICE_CONFIG_URLACL_QUERY);
                queryDesc.QueryDesc = HTTP_SERVICE_CONFIG_QUERY_TYPE.HttpServiceConfigQueryNext;
                queryDesc.KeyDesc = new HTTP_SERVICE_CONFIG_URLACL_KEY("");
                queryDesc.dwToken = token;

                int inputConfigInfoQuerySize =
                    Marshal.SizeOf(queryDesc);
                IntPtr pInputConfigInfo =
                    Marshal.AllocCoTaskMem(inputConfigInfoQuerySize);
                Marshal.StructureToPtr(queryDesc, pInputConfigInfo,
                    false);

                IntPtr pOutputConfigInfo = Marshal.AllocCoTaskMem(0);

                int returnLength = 0;
                try
                {
                    // The first call passes a zero-length buffer only to learn the required size
                    // in returnLength.
                    var result = HttpQueryServiceConfiguration(IntPtr.Zero,
                         HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo,
                         pInputConfigInfo,
                         inputConfigInfoQuerySize,
                         pOutputConfigInfo,
                         0,
                         out returnLength,
                         IntPtr.Zero);

                    // On InsufficientBuffer the placeholder buffer is freed and replaced by one of
                    // the reported size before the query is repeated. The finally block then frees
                    // whichever buffer pOutputConfigInfo holds last.
                    if (result == (uint)ErrorCode.InsufficientBuffer)
                    {
                        Marshal.FreeCoTaskMem(pOutputConfigInfo);
                        pOutputConfigInfo = Marshal.AllocCoTaskMem(
                            returnLength);
                        result = HttpQueryServiceConfiguration(IntPtr.Zero,
                             HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo,
                             pInputConfigInfo,
                             inputConfigInfoQuerySize,
                             pOutputConfigInfo,
                             returnLength,
                             out returnLength,
                             IntPtr.Zero);
                    }

                    Marshal.FreeCoTaskMem(pInputConfigInfo);
                    if (result == 0)
                    {
                        // The strings are copied out of the native buffer here, before the finally
                        // block frees it, so the returned pair stays valid.
                        var resultStruct = (HTTP_SERVICE_CONFIG_URLACL_SET)
                            Marshal.PtrToStructure(pOutputConfigInfo,
                            typeof(HTTP_SERVICE_CONFIG_URLACL_SET));

                        return new KeyValuePair<string, string>(
                            resultStruct.KeyDesc.UrlPrefix,
                            resultStruct.ParamDesc.StringSecurityDescriptor);
                    }
                    else if (result == (uint)ErrorCode.NoMoreItems)
                    {
                        // NoMoreItems marks the end of the enumeration; any other non-zero code
                        // becomes a Win32Exception.
                        return null;
                    }

                    throw new Win32Exception(Convert.ToInt32(result),
                        "HttpQueryServiceConfiguration failed");
                }
                finally
                {
                    Marshal.FreeCoTaskMem(pOutputConfigInfo);
                }

            }

            internal static uint HttpSetServiceConfigurationWrapper(
                string url, string sddl)
            {
                var config = GetConfig(url, sddl);
                var result = HttpSetServiceConfiguration(
                    IntPtr.Zero,
                    HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo,
                    config.Item1,
                    config.Item2,
                    IntPtr.Zero);

                Marshal.FreeCoTaskMem(config.Item1);
                return result;
            }

            internal static uint HttpDeleteServiceConfigurationWrapper(
                string url, string sddl)
            {
                var config = GetConfig(url, sddl);

                var result = HttpDeleteServiceConfiguration(
                    IntPtr.Zero,
                    HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo,
                    config.Item1,
                    config.Item2,
                    IntPtr.Zero);

                Marshal.FreeCoTaskMem(config.Item1);
                return result;
            }

            /// <summary>
            /// Returns a CoTaskMem pointer to the marshalled set structure, its size and the
            /// structure itself. The caller owns the pointer and must release it with
            /// FreeCoTaskMem, as both wrappers do right after their native call.
            /// </summary>
            public static Tuple2<IntPtr, int, HTTP_SERVICE_CONFIG_URLACL_SET> GetConfig(string url, string sddl)
            {

                HTTP_SERVICE_CONFIG_URLACL_SET inputConfigInfoSet;
                inputConfigInfoSet = default(HTTP_SERVICE_CONFIG_URLACL_SET);
                inputConfigInfoSet.KeyDesc = new HTTP_SERVICE_CONFIG_URLACL_KEY(url);
                inputConfigInfoSet.ParamDesc = new HTTP_SERVICE_CONFIG_URLACL_PARAM(sddl);
                
                var pInputConfigInfo = Marshal.AllocCoTaskMem(
                    Marshal.SizeOf(typeof(HTTP_SERVICE_CONFIG_URLACL_SET)));

                Marshal.StructureToPtr(inputConfigInfoSet,
                    pInputConfigInfo, false);

                return Tuple2.Create(pInputConfigInfo, Marshal.SizeOf(inputConfigInfoSet), inputConfigInfoSet);
            }
            #endregion
        }

        /// <summary>
        /// Delegate for a wrapped native call.
        /// </summary>
        delegate uint CallWrapper();

        /// <summary>
        /// Sample SDDL strings
        /// </summary>
        public static class SampleDescriptors
        {
            public const string NetworkService = "D:(A;;GX;;;S-1-5-20)";
            public const string BrokerService = "D:(A;;GX;;;S-1-5-80-4282727371-3156859977-1603884182-815231959-1553511488)";
        }
    }
}

using System;
using System.Linq;
using System.Management;
using System.Management.Instrumentation;
using Obrotro.HDX.WMI.Provider.Utilities;
using Obrotro.Utils.Kernel32;
using System.Security.Principal;

namespace Obrotro.HDX.WMI.Provider.Server
{
    /// <summary>
    /// WMI Operation Return Codes
    /// .mof return codes that are not in the standard enumeration
    /// these already exist in Winerror.h
    /// </summary>
    enum tag_WBEM_EXTRA_RETURN_CODES
    {
        /// <summary>
        /// Values must match the Winerror.h codes exactly, since they are returned to the
        /// management service as raw integers.
        /// </summary>
        WBEM_S_INITIALIZED = 0x00000000, // Operation succeeded.
        WBEM_S_LIMITED_SERVICE = 0x00043001, // Object resolution wasn't fully performed. eg: When evaluating a query for the associators of an object where the query asks for a role which is not implemented.
        WBEM_S_INDIRECTLY_UPDATED = 0x00043002, // A property update source associated with another property of the same instance has updated this property dynamically.
        WBEM_S_SUBJECT_TO_SDS = 0x00043003, // Data from another source was dynamically merged into the object or objects returned
        /// <summary>
        /// Error codes have the high bit set, so unchecked casts keep the 32-bit pattern as a
        /// negative int.
        /// </summary>
        WBEM_E_RETRY_LATER = unchecked((int)0x80043001), // The operation should be retried later.
        WBEM_E_RESOURCE_CONTENTION = unchecked((int)0x80043002) // The operation failed because of resource contention.
    }

    /// <summary>
    /// used in ExecMethod to indicate how we are doing
    /// these already exist in Winerror.h
    /// </summary>
    enum tag_WBEM_STATUS_TYPE
    {
        /// <summary>
        /// Reported as the status of an ExecMethod call; zero means complete.
        /// </summary>
        WBEM_STATUS_COMPLETE = 0, // Everything is complete.
        WBEM_STATUS_REQUIREMENTS = 1, // Could not perform the operation because an initialization step failed.
        /// <summary>
        /// Not used as a reported status by providers.
        /// </summary>
        WBEM_STATUS_PROGRESS = 2 // Reserved for future use. Not recommended for use by providers.
    }
}

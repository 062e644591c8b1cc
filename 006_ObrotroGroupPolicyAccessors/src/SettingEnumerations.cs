using System;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// This enumeration defines the <see cref="PolicySettingsBase.PolicyResult"/> settings. It is
    /// defined outside of the <see cref="PolicySettingsBase"/> class to avoid
    /// complicated type selection syntax.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
    public enum PolicyResult
    {
        /// <summary>
        /// The order of these members fixes their underlying values, so inserting a member
        /// renumbers every one after it.
        /// </summary>
        EnabledGpo,
        DisabledGpo,
        Local,
        SessionProperty,
        Default,
        Cache,
    }

    /// <summary>
    /// This enumeration defines the special caching settings for a <see cref="PolicySettingsBase"/>
    /// object.
    /// </summary>
    public enum CacheSetting
    {
        Automatic,
        Preload,
        Yes,
        No,
    }

    /// <summary>
    /// This enumeration defines when <see cref="System.Threading.Monitor"/> locks must be used
    /// to ensure thread safety.
    /// </summary>
    /// <remarks>
    /// Locking distinctly slows down property accesses to a highly-acessed value elsewhere in:
    /// code; this is making the tradeoff that it is worth the risk of a failure to speed up
    /// the most common case of using this in completely single-threaded applications like Director.
    /// Use of the explicit <see cref="LockSetting.Yes"/> should be used in cases where you know
    /// that policy values will be accessed from independent threads.
    /// </remarks>
    public enum LockSetting
    {
        /// <summary>
        /// Automatic is the zero value, so it is the default of an unset field.
        /// </summary>
        Automatic,
        Yes,
        No,
    }

    /// <summary>
    /// A <see cref="PolicySetting{T}"/> flag specifying the types of changes to monitor
    /// for each policy registry key.
    /// </summary>
    [Flags()]
    internal enum NotifyFilter
    {
        // Call may return if any name in the key has been changed,
        // added, or deleted.
        ChangeName = 0x00000001,
        // Call may return if any attribute in the key has been changed.
        ChangeAttributes = 0x00000002,
        // Call may return if any value in the key has been changed.
        ChangeLastSet = 0x00000004,
        // Call may return if any key's security descriptor has been changed.
        ChangeSecurity = 0x00000008
    }

    /// <summary>
    /// This enumeration defines the severity of a trace.
    /// </summary>
    enum Severity
    {
        /// <summary>
        /// A critical error which may result in abnormal termination.
        /// Highest severity.
        /// </summary>
        Critical = 0,

        /// <summary>
        /// A serious error which warrants immediate customer attention, but
        /// not termination.
        /// </summary>
        Urgent = 1,

        /// <summary>
        /// An error or info which is significant to the module or component operation.
        /// </summary>
        Significant = 2,

        /// <summary>
        /// Info which might be important to operator in monitoring module activity.
        /// </summary>
        Important = 3,

        /// <summary>
        /// Info which might be important to a developer implementing or debugging a module / component.
        /// </summary>
        ImportantDetailed = 4,

        /// <summary>
        /// General info that may be of use when debugging an issue in the field.
        /// </summary>
        Informational = 5,

        /// <summary>
        /// Info that may be of use when debugging an issue in the field.
        /// </summary>
        InformationalDetailed = 6,
        
        /// <summary>
        /// Noteworthy info.
        /// </summary>
        Notable = 7,

        /// <summary>
        /// Noteworthy but detailed info.
        /// </summary>
        NotableDetailed = 8,

        //! Least significant severity
        Insignificant = 9
    };
        
    /// <summary>
    /// Defines the access that trace will be associated with
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue")]
    enum Accessibility
    {
        /// <summary>
        /// Each member maps onto a Severity, so trace entry and exit lines are filtered by the
        /// visibility of the traced method. Private methods are traced at the lowest severity.
        /// </summary>
        Public = (int)Severity.Informational,
        ProtectedInternal = (int)Severity.InformationalDetailed,
        Internal = (int)Severity.Notable,
        Protected = (int)Severity.NotableDetailed,
        Private = (int)Severity.Insignificant
    };
}

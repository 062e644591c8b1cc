#pragma warning disable 1591

namespace Interop.NetFwTypeLib {
    using System;
    using System.CodeDom.Compiler;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    ///<remarks>
    ///INetFwPolicy2 Provides the root object for accessing firewall settings programmatically.
    ///</remarks>
    [ComImport]
    [GeneratedCode("Aurigma.COMtoNet", "1.0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("98325047-C671-4174-8D81-DEFCD3F03186")]
    [TypeLibType((short)4160)]
    public interface INetFwPolicy2 {
        
        /// <summary>
        /// Dispatch identifier is 2
        /// </summary>
        /// <param name="profileType">NET_FW_PROFILE_TYPE2_ type value</param>
        /// <returns>Bool value</returns>
        /// <remarks>HRESULT FirewallEnabled([in] NET_FW_PROFILE_TYPE2_ profileType, [out,retval] VARIANT_BOOL* enabled)</remarks>
        [DispId(2)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool FirewallEnabled(NET_FW_PROFILE_TYPE2_ profileType);
        
        /// <summary>
        /// Dispatch identifier is 2
        /// </summary>
        /// <param name="profileType">NET_FW_PROFILE_TYPE2_ type value</param>
        /// <param name="value">Bool value</param>
        /// <remarks>HRESULT FirewallEnabled([in] NET_FW_PROFILE_TYPE2_ profileType, [in] VARIANT_BOOL enabled)</remarks>
        [DispId(2)]
        void FirewallEnabled(NET_FW_PROFILE_TYPE2_ profileType, [MarshalAs(UnmanagedType.VariantBool)] bool value);
        
        /// <summary>
        /// Dispatch identifier is 3
        /// </summary>
        /// <param name="profileType">NET_FW_PROFILE_TYPE2_ type value</param>
        /// <returns>Variant value</returns>
        /// <remarks>HRESULT ExcludedInterfaces([in] NET_FW_PROFILE_TYPE2_ profileType, [out,retval] VARIANT* interfaces)</remarks>
        [DispId(3)]
        object ExcludedInterfaces(NET_FW_PROFILE_TYPE2_ profileType);
        
        /// <summary>
        /// Dispatch identifier is 3
        /// </summary>
        /// <param name="profileType">NET_FW_PROFILE_TYPE2_ type value</param>
        /// <param name="value">Variant value</param>
        /// <remarks>HRESULT ExcludedInterfaces([in] NET_FW_PROFILE_TYPE2_ profileType, [in] VARIANT interfaces)</remarks>
        [DispId(3)]
        void ExcludedInterfaces(NET_FW_PROFILE_TYPE2_ profileType, object value);
        
        /// <summary>
        /// Dispatch identifier is 4
        /// </summary>
        /// <param name="profileType">NET_FW_PROFILE_TYPE2_ type value</param>
        /// <returns>Bool value</returns>
        /// <remarks>HRESULT BlockAllInboundTraffic([in] NET_FW_PROFILE_TYPE2_ profileType, [out,retval] VARIANT_BOOL* block)</remarks>
        [DispId(4)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool BlockAllInboundTraffic(NET_FW_PROFILE_TYPE2_ profileType);
        
        /// <summary>
        /// Dispatch identifier is 4
        /// </summary>
        /// <param name="profileType">NET_FW_PROFILE_TYPE2_ type value</param>
        /// <param name="value">Bool value</param>
        /// <remarks>HRESULT BlockAllInboundTraffic([in] NET_FW_PROFILE_TYPE2_ profileType, [in] VARIANT_BOOL block)</remarks>
        [DispId(4)]
        void BlockAllInboundTraffic(NET_FW_PROFILE_TYPE2_ profileType, [MarshalAs(UnmanagedType.VariantBool)] bool value);
        
        /// <summary>
        /// Dispatch identifier is 5
        /// </summary>
        /// <param name="profileType">NET_FW_PROFILE_TYPE2_ type value</param>
        /// <returns>Bool value</returns>
        /// <remarks>HRESULT NotificationsDisabled([in] NET_FW_PROFILE_TYPE2_ profileType, [out,retval] VARIANT_BOOL* disabled)</remarks>
        [DispId(5)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool NotificationsDisabled(NET_FW_PROFILE_TYPE2_ profileType);
        
        /// <summary>
        /// Dispatch identifier is 5
        /// </summary>
        /// <param name="profileType">NET_FW_PROFILE_TYPE2_ type value</param>
        /// <param name="value">Bool value</param>
        /// <remarks>HRESULT NotificationsDisabled([in] NET_FW_PROFILE_TYPE2_ profileType, [in] VARIANT_BOOL disabled)</remarks>
        [DispId(5)]
        void NotificationsDisabled(NET_FW_PROFILE_TYPE2_ profileType, [MarshalAs(UnmanagedType.VariantBool)] bool value);
        
        /// <summary>
        /// Dispatch identifier is 6
        /// </summary>
        /// <param name="profileType">NET_FW_PROFILE_TYPE2_ type value</param>
        /// <returns>Bool value</returns>
        /// <remarks>HRESULT UnicastResponsesToMulticastBroadcastDisabled([in] NET_FW_PROFILE_TYPE2_ profileType, [out,retval] VARIANT_BOOL* disabled)</remarks>
        [DispId(6)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool UnicastResponsesToMulticastBroadcastDisabled(NET_FW_PROFILE_TYPE2_ profileType);
        
        /// <summary>
        /// Dispatch identifier is 6
        /// </summary>
        /// <param name="profileType">NET_FW_PROFILE_TYPE2_ type value</param>
        /// <param name="value">Bool value</param>
        /// <remarks>HRESULT UnicastResponsesToMulticastBroadcastDisabled([in] NET_FW_PROFILE_TYPE2_ profileType, [in] VARIANT_BOOL disabled)</remarks>
        [DispId(6)]
        void UnicastResponsesToMulticastBroadcastDisabled(NET_FW_PROFILE_TYPE2_ profileType, [MarshalAs(UnmanagedType.VariantBool)] bool value);
        
        /// <summary>
        /// Dispatch identifier is 9
        /// </summary>
        /// <param name="profileTypesBitmask">int value</param>
        /// <param name="group">String value</param>
        /// <param name="enable">Bool value</param>
        /// <remarks>HRESULT EnableRuleGroup([in] LONG profileTypesBitmask, [in] BSTR group, [in] VARIANT_BOOL enable)</remarks>
        [DispId(9)]
        void EnableRuleGroup(int profileTypesBitmask, [MarshalAs(UnmanagedType.BStr)] string group, [MarshalAs(UnmanagedType.VariantBool)] bool enable);
        
        /// <summary>
        /// Dispatch identifier is 10
        /// </summary>
        /// <param name="profileTypesBitmask">int value</param>
        /// <param name="group">String value</param>
        /// <returns>Bool value</returns>
        /// <remarks>HRESULT IsRuleGroupEnabled([in] LONG profileTypesBitmask, [in] BSTR group, [out,retval] VARIANT_BOOL* IsEnabled)</remarks>
        [DispId(10)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool IsRuleGroupEnabled(int profileTypesBitmask, [MarshalAs(UnmanagedType.BStr)] string group);
        
        /// <summary>
        /// Dispatch identifier is 11
        /// </summary>
        /// <remarks>HRESULT RestoreLocalFirewallDefaults()</remarks>
        [DispId(11)]
        void RestoreLocalFirewallDefaults();
        
        [DispId(12)]
        NET_FW_ACTION_ DefaultInboundAction(NET_FW_PROFILE_TYPE2_ profileType);
        
        [DispId(12)]
        void DefaultInboundAction(NET_FW_PROFILE_TYPE2_ profileType, NET_FW_ACTION_ value);
        
        [DispId(13)]
        NET_FW_ACTION_ DefaultOutboundAction(NET_FW_PROFILE_TYPE2_ profileType);
        
        [DispId(13)]
        void DefaultOutboundAction(NET_FW_PROFILE_TYPE2_ profileType, NET_FW_ACTION_ value);
        
        [DispId(14)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool IsRuleGroupCurrentlyEnabled([MarshalAs(UnmanagedType.BStr)] string group);
        
        /// <summary>
        /// Dispatch identifier is 1
        /// </summary>
        /// <returns>Int value</returns>
        /// <remarks>HRESULT CurrentProfileTypes([out,retval] LONG* profileTypesBitmask)</remarks>
        int CurrentProfileTypes {
            [DispId(1)]
            get;
        }
        
        /// <summary>
        /// Dispatch identifier is 15
        /// </summary>
        /// <returns>NET_FW_MODIFY_STATE_ type value</returns>
        /// <remarks>HRESULT LocalPolicyModifyState([out,retval] NET_FW_MODIFY_STATE_* modifyState)</remarks>
        NET_FW_MODIFY_STATE_ LocalPolicyModifyState {
            [DispId(15)]
            get;
        }
        
        /// <summary>
        /// Dispatch identifier is 7
        /// </summary>
        /// <returns>INetFwRules COM object value</returns>
        /// <remarks>HRESULT Rules([out,retval] INetFwRules** rules)</remarks>
        INetFwRules Rules {
            [DispId(7)]
            get;
        }
        
        /// <summary>
        /// Dispatch identifier is 8
        /// </summary>
        /// <returns>INetFwServiceRestriction COM object value</returns>
        /// <remarks>HRESULT ServiceRestriction([out,retval] INetFwServiceRestriction** serviceRestriction)</remarks>
        INetFwServiceRestriction ServiceRestriction {
            [DispId(8)]
            get;
        }
    }
}

using System;
using System.Collections.Generic;

namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>
    /// Holds the directory names, keywords, registry paths and error codes used across this
    /// library; most members are internal, so only DomainNotExistOrCannotBeContacted is visible to
    /// callers. The class name itself is public but carries no instance state.
    /// </summary>
    public class ADSupportConstants
    {
        /// <summary>
        /// LDAP path prefix
        /// </summary>
        internal const string LdapPrefix = @"LDAP://";

        /// <summary>
        /// OU scehma class name
        /// </summary>
        internal const string OrganizationalUnitSchemaClassName = "organizationalUnit";
        
        /// <summary>
        /// SCP object cn prefix
        /// </summary>
        internal const string FarmScpCommonName = "CN=Farm SCP";

        /// <summary>
        /// SCP schema class name
        /// </summary>
        internal const string ScpSchemaClassName = "serviceConnectionPoint";

        /// <summary>
        /// Servers group cn
        /// </summary>
        internal const string ServersGroupCommonName = "CN=Controllers";

        /// <summary>
        /// GroupSchema Class name
        /// </summary>
        internal const string GroupSchemaClassName = "group";

        /// <summary>
        /// RegistrationServices container cn
        /// </summary>
        internal const string RegistrationServicesCommonName = "CN=RegistrationServices";

        /// <summary>
        /// ContainerSchema Class name
        /// </summary>
        internal const string ContainerSchemaClassName = "container";

        /// <summary>
        /// SamAccountName property name
        /// </summary>
        internal const string SamAccountName = "sAMAccountName";

        /// <summary>
        /// DnsHostName property name
        /// </summary>
        internal const string DnsHostName = "dNSHostName";

        /// <summary>
        /// ServicePrincipalName property name
        /// </summary>
        internal const string ServicePrincipalName = "servicePrincipalName";

        /// <summary>
        /// SID Property name
        /// </summary>
        internal const string SidProperty = "objectSid";

        /// <summary>
        /// Group Type Property name
        /// </summary>
        internal const string GroupType = "groupType";

        /// <summary>
        /// OU Property name
        /// </summary>
        internal const string OUPropertyName = "ou";

        /// <summary>
        /// XenDesktop GUID keyword
        /// </summary>
        internal const string XenDesktopGuidKeyword = "54AFB4D3-4736-881E-421C4DA1EAAC";

        /// <summary>
        /// XenDesktop keyword
        /// </summary>
        internal const string XenDesktopKeyword = "XenDesktop";

        /// <summary>
        /// XDFarm keyword prefix for desktop servers
        /// </summary>
        internal const string FarmKeywordPrefix = "XDFarm:";

        /// <summary>
        /// Obrotro vendor GUID string
        /// </summary>
        internal const string ObrotroVendorGuidKeyword = "CC071D3E-773B-A7C1-BC8979313FAE";

        /// <summary>
        /// Obrotro keyword
        /// </summary>
        internal const string ObrotroKeyword = "Obrotro Systems Inc";

        /// <summary>
        /// Desktop Server keyword
        /// </summary>
        internal const string DesktopServerGuidKeyword = "0A1988B8-9B6F-4CA0-BBA4-6C7BD4D020B4";

        /// <summary>
        /// Controllers Group Name
        /// </summary>
        internal const string ControllersGroupName = "Controllers";

        /// <summary>
        /// ServersContainerName
        /// </summary>
        internal const string ServersContainerName = "RegistrationServices";

        /// <summary>
        /// Scp class name for controller
        /// </summary>
        internal const string ControllerScpClassName = "DDCRegistrar";

        /// <summary>
        /// Distinguished name property
        /// </summary>
        internal const string DNProperty = "distinguishedName";

        /// <summary>
        /// Name property
        /// </summary>
        internal const string NameProperty = "name";

        /// <summary>
        /// Critical system object
        /// </summary>
        internal const string IsCriticalSystemObject = "isCriticalSystemObject";

        /// <summary>
        /// ObjectClass property name
        /// </summary>
        internal const string ObjectClassPropertyName = "objectClass";

        /// <summary>
        /// Domain object class
        /// </summary>
        internal const string DomainObjectClass = "domain";

        /// <summary>
        /// ObjectGuid property name
        /// </summary>
        internal const string ObjectGuidPropertyName = "objectGuid";

        /// <summary>
        /// Url property name. needs to follow the <server-FQDN>:<port-number> format
        /// </summary>
        internal const string UrlPropertyName = "url";

        /// <summary>
        /// ServiceDnsName property name
        /// </summary>
        internal const string ServiceDnsNamePropertyName = "serviceDnsName";

        /// <summary>
        /// Member property name
        /// </summary>
        internal const string MemberPropertyName = "member";

        /// <summary>
        /// Keywords property name
        /// </summary>
        internal const string KeywordsPropertyName = "keywords";

        /// <summary>
        /// ServiceClassName property name
        /// </summary>
        internal const string ServiceClassNamePropertyName = "serviceClassName";

        /// <summary>
        /// Object class group
        /// </summary>
        internal const string ObjectClassGroup = "group";

        /// <summary>
        /// Servers group value
        /// </summary>
        internal const string ServersGroupGuidValue = "ControllersGroupGuid";

        /// <summary>
        /// Servers group key path
        /// </summary>
        internal const string ServersGroupKeyPath = @"Software\Obrotro\ADConfig";

        /// <summary>
        /// Servers group key path for policy
        /// </summary>
        internal const string ServersGroupPolicyKeyPath = @"Software\Policies\Obrotro\ADConfig";

        /// <summary>
        /// List of DDCs key
        /// </summary>
        internal const string ListOfDDCsKeyPath = @"Software\Obrotro\VirtualDesktopAgent\ListOfDDCs";

        /// <summary>
        /// List of DDCs key for policy
        /// </summary>
        internal const string ListOfDDCsPolicyKeyPath = @"Software\Policies\Obrotro\VirtualDesktopAgent\ListOfDDCs";


        /// <summary>
        /// Object already exists. Windows error code.
        /// </summary>
        internal const int ObjectAlreadyExists = unchecked((int)0x80071392);

        /// <summary>
        /// Security group.
        /// </summary>
        internal const int GlobalSecurityGroupType = unchecked((int)0x80000002);

        /// <summary>
        /// Global group.
        /// </summary>
        internal const int GlobalGroupType = 2;

        /// <summary>
        /// Local group.
        /// </summary>
        internal const int LocalGroupType = 4;

        /// <summary>
        /// Local group.
        /// </summary>
        internal const int LocalSecurityGroupType = unchecked((int)0x80000004);

        /// <summary>
        /// Security enabled
        /// </summary>
        internal const int SecurityEnabled = unchecked((int)0x80000000);

        // ERROR_NO_SUCH_DOMAIN: The specified domain either does not exist or could not be contacted.
        public const int DomainNotExistOrCannotBeContacted = unchecked((int)0x80070000 + 1355);
    }
}

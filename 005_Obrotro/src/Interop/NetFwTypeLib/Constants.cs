/*
 * Enum values passed to and returned by the Windows Firewall COM interfaces; each number must
 * match the native type library, because dispatch calls marshal these members as plain integers.
 */
#pragma warning disable 1591

namespace Interop.NetFwTypeLib {

public enum NET_FW_PROFILE_TYPE2_
{
	NET_FW_PROFILE2_DOMAIN = 1,
	NET_FW_PROFILE2_PRIVATE = 2,
	NET_FW_PROFILE2_PUBLIC = 4,
	/// <summary>
	/// Equals int.MaxValue, so every bit is set and it covers 1, 2 and 4 together.
	/// </summary>
	NET_FW_PROFILE2_ALL = 2147483647,
}

public enum NET_FW_IP_PROTOCOL_
{
	NET_FW_IP_PROTOCOL_TCP = 6,
	NET_FW_IP_PROTOCOL_UDP = 17,
	NET_FW_IP_PROTOCOL_ANY = 256,
}

public enum NET_FW_ACTION_
{
	NET_FW_ACTION_ALLOW = 1,
	/// <summary>
	/// Block is 0, so default(NET_FW_ACTION_) means block.
	/// </summary>
	NET_FW_ACTION_BLOCK = 0,
}

public enum NET_FW_MODIFY_STATE_
{
	NET_FW_MODIFY_STATE_OK = 0,
	NET_FW_MODIFY_STATE_GP_OVERRIDE = 1,
	NET_FW_MODIFY_STATE_INBOUND_BLOCKED = 2,
}

public enum NET_FW_PROFILE_TYPE_
{
	NET_FW_PROFILE_DOMAIN = 0,
	NET_FW_PROFILE_STANDARD = 1,
	NET_FW_PROFILE_CURRENT = 2,
	NET_FW_PROFILE_MAX = 3,
}

public enum NET_FW_SCOPE_
{
	NET_FW_SCOPE_ALL = 0,
	NET_FW_SCOPE_LOCAL_SUBNET = 1,
	NET_FW_SCOPE_CUSTOM = 2,
	NET_FW_SCOPE_MAX = 3,
}

public enum NET_FW_SERVICE_TYPE_
{
	NET_FW_SERVICE_FILE_AND_PRINT = 0,
	NET_FW_SERVICE_UPNP = 1,
	NET_FW_SERVICE_REMOTE_DESKTOP = 2,
	NET_FW_SERVICE_NONE = 3,
	NET_FW_SERVICE_MAX = 4,
}

public enum NET_FW_IP_VERSION_
{
	NET_FW_IP_VERSION_V4 = 0,
	NET_FW_IP_VERSION_V6 = 1,
	NET_FW_IP_VERSION_ANY = 2,
	NET_FW_IP_VERSION_MAX = 3,
}

}

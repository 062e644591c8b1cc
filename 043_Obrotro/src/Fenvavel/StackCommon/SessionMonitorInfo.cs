/*
 * Defines constant string keys for session monitor details in three families: Client, Display and
 * Connection. Each family has a bare key, and each detail key is that key, a dot and a field name,
 * so a prefix match on "Display." picks out both resolution keys.
 */
namespace Obrotro.Fenvavel.StackCommon
{
    public static class SessionMonitorInfo
    {
        public const string SessionClient = "Client";
        public const string SessionClientAddress = "Client.Address";
        public const string SessionClientName = "Client.Name";
        public const string SessionClientHardwareId = "Client.HardwareId";
        public const string SessionClientVersion = "Client.Version";
        public const string SessionClientClientBuildNumber = "Client.ClientBuildNumber";
        public const string SessionDisplay = "Display";
        public const string SessionDisplayHorizontalResolution = "Display.HorizontalResolution";
        public const string SessionDisplayVerticalResolution = "Display.VerticalResolution";
        public const string SessionConnection = "Connection";
        public const string SessionConnectionProtocol = "Connection.Protocol";
        public const string SessionConnectionEncryptionLevel = "Connection.EncryptionLevel";
    }
}

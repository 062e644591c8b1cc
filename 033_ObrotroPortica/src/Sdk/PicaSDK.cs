namespace Obrotro.Portica.Sdk
{
    /// <summary>
    /// Represents the various ICA stack states that can exist
    /// </summary>
    public enum IcaStackStateEnum : int
    {
        /// <summary>
        /// Signifies the offline state (idle)
        ///
        /// In this state, the ICA stack is either not running or reset.
        /// </summary>
        Offline   = 0,

        /// <summary>
        /// Signifies the available state
        ///
        /// In this state, the ICA stack is running. The user must press control-alt-del
        /// to get to the Winlogon dialog box.
        /// </summary>
        Available = 1,

        /// <summary>
        /// Signifies the listening state
        ///
        /// In this state, the ICA stack is in a listening state and waiting for a client
        /// connect.
        /// </summary>
        Listening = 2,

        /// <summary>
        /// Signifies the connected state
        ///
        /// In this state, the ICA stack is connected, but Winlogon has not been displayed.
        /// </summary>
        Connected = 3,

        /// <summary>
        /// Signifies the disconnected state
        ///
        /// This state is currently not used.
        /// </summary>
        Disconnected = 4,

        /// <summary>
        /// Signifies the console logged in state
        ///
        /// In this state, a user is currently logged onto the system at its physical console.
        /// </summary>
        ConsoleLoggedIn = 5,

        /// <summary>
        /// Signifies the active state
        ///
        /// In this state, the ICA stack is connected and Winlogon has already been displayed.
        /// </summary>
        Active = 6,

        /// <summary>
        /// Signifies the reconnecting state
        ///
        /// In this state, the ICA stack is attempting to reconnect to the ICA client.
        /// </summary>
        Reconnecting = 7
    }

    /// <summary>
    /// Represents the possible policy config mode values
    /// </summary>
    public enum PolicyConfigModeEnum : int
    {
        /// <summary>
        /// Tells the SDK that your process wants to have configuration queried
        /// whenever a user logs on.
        /// </summary>
        /// <remarks>
        /// When this mode is active, the user's Password is not available in the
        /// PolicyArguments parameter of the query.
        /// </remarks>
        QueryWhenUserLogsOn = 0,

        /// <summary>
        /// Tells the SDK that your process wants to have configuration data sent
        /// to it when ucmsvc has decided to reset the stack.
        /// </summary>
        /// <remarks>
        /// When this mode is active, the user's Password is available in the
        /// PolicyArguments parameter.
        /// </remarks>
        SetItUpfront = 1
    }
}

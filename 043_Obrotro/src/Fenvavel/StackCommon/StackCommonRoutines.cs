/*
 * Holds the string values for stack states, session states, validation results, address types and
 * message styles, and converts between them and Portica SDK values. Two converters read the same
 * IcaStackStateEnum: one folds its nine values into three stack states, and the other looks each
 * value up in a session-state table. A third turns a message-style string into an SDK icon type.
 * The constants and methods are static and keep no state, so calls need no order.
 */
using System;
using System.Globalization;

namespace Obrotro.Fenvavel.StackCommon
{
    public class StackCommonRoutines
    {
        public const string StackStateUnknown = "Unknown";
        public const string StackStateUnavailable = "Unavailable";
        public const string StackStateListening = "Listening";
        public const string StackStateNotListening = "NotListening";

        /// <summary>
        /// Each of these eight constants appears in the lookup table of
        /// ConvertPicaStateToSessionState, and Active appears there twice.
        /// </summary>
        public const string SessionStatePreparingNewSession = "PreparingNewSession";
        public const string SessionStateConnected = "Connected";
        public const string SessionStateActive = "Active";
        public const string SessionStateDisconnected = "Disconnected";
        public const string SessionStateReconnecting = "Reconnecting";
        public const string SessionStateConsoleLoggedIn = "ConsoleLoggedIn";
        public const string SessionStateUnknown = "Unknown";
        public const string SessionStateAvailable = "Available";

        public const string ValidResultSetAllow = "Allow";
        public const string ValidResultSetDeny = "Deny";
        public const string ValidResultSetUnlicensed = "Unlicensed";

        public const string IpAddressTypeDottedQuad = "DottedQuad";
        public const string IpAddressTypeFQDN = "FQDN";

        public const string MessageStyleCritical = "Critical";
        public const string MessageStyleQuestion = "Question";
        public const string MessageStyleExclamation = "Exclamation";
        public const string MessageStyleInformation = "Information";

        /// <summary>
        /// Folds the nine IcaStackStateEnum values into three stack states: Offline gives
        /// Unavailable, Listening and Reconnecting give Listening, and every other defined value
        /// gives NotListening.
        /// </summary>
        public static string ConvertPicaStateToStackState(Portica.Sdk.IcaStackStateEnum picaState)
        {
            switch (picaState)
            {
                case Portica.Sdk.IcaStackStateEnum.Offline:
                    return StackStateUnavailable;
                case Portica.Sdk.IcaStackStateEnum.Available:
                case Portica.Sdk.IcaStackStateEnum.Connected:
                case Portica.Sdk.IcaStackStateEnum.Disconnected:
                case Portica.Sdk.IcaStackStateEnum.ConsoleLoggedIn:
                case Portica.Sdk.IcaStackStateEnum.Active:
                case Portica.Sdk.IcaStackStateEnum.ForensicLogonAcceptInput:
                    return StackStateNotListening;
                case Portica.Sdk.IcaStackStateEnum.Listening:
                case Portica.Sdk.IcaStackStateEnum.Reconnecting:
                    return StackStateListening;
                // Reached only by a value cast from an int outside 0..8, for example
                // (IcaStackStateEnum)9, which throws ArgumentOutOfRangeException with
                // invariant-culture text.
                default:
                    throw new ArgumentOutOfRangeException(String.Format(CultureInfo.InvariantCulture, "PicaSvc stack state, {0} cannot be converted into StackState", picaState));
            }
        }

        /// <summary>
        /// Builds a nine-entry table on each call and returns the slot at the state's number, so
        /// Disconnected is 4 and slot 4 holds "Disconnected".
        /// </summary>
        public static string ConvertPicaStateToSessionState(Portica.Sdk.IcaStackStateEnum picaState)
        {
            // Indexes by the enum's numeric value, so array order must follow IcaStackStateEnum:
            // Offline (0) maps to "Unknown", Listening (2) to PreparingNewSession, Reconnecting
            // (7) to Reconnecting, ForensicLogonAcceptInput (8) to Active. A value outside 0..8
            // throws IndexOutOfRangeException, not ArgumentOutOfRangeException.
            return new[] { SessionStateUnknown, SessionStateAvailable, SessionStatePreparingNewSession, SessionStateConnected, SessionStateDisconnected, SessionStateConsoleLoggedIn, SessionStateActive, SessionStateReconnecting, SessionStateActive }[(int)picaState];
        }

        /// <summary>
        /// Checks two styles by name first and hands every other string to Enum.Parse, so
        /// "Question" and "Information" need no branch of their own and resolve to IconType 4 and
        /// 3.
        /// </summary>
        public static Portica.Sdk.MessageDetails.IconType ConvertMessageStyleToPicaMessageIconType(string style)
        {
            // The styles Critical and Exclamation map to Error and Warning.
            if (String.Equals(style, MessageStyleCritical, StringComparison.OrdinalIgnoreCase))
                return Portica.Sdk.MessageDetails.IconType.Error;
            // Without these two checks, "Critical" and "Exclamation" would fall through to
            // Information, because IconType has no members with those names.
            if (String.Equals(style, MessageStyleExclamation, StringComparison.OrdinalIgnoreCase))
                return Portica.Sdk.MessageDetails.IconType.Warning;
            // A null style also ends here: Enum.Parse throws ArgumentNullException, which derives
            // from ArgumentException, so the catch below returns Information, and an empty string
            // does the same.
            try
            {
                // Matching ignores case, so "error" and "ERROR" both give Error. Enum.Parse also
                // accepts numeric strings, so "2" gives Warning. Other styles with no member of that
                // name fall back to Information.
                return (Portica.Sdk.MessageDetails.IconType)Enum.Parse(typeof(Portica.Sdk.MessageDetails.IconType), style, true);
            }
            catch (ArgumentException)
            {
                // On random string match, just show information icon.
                return Portica.Sdk.MessageDetails.IconType.Information;
            }
        }
    }
}

using System;
using System.Runtime.Serialization;

namespace Obrotro.Portica.Sdk
{
    /// <summary>
    ///  Additional properties of the icon displayed.
    /// </summary>
    [DataContract]
    [CLSCompliant(false)]
    public class MessageDetails : IExtensibleDataObject
    {
        /// <summary>
        /// Icons to choose from for the notification. Corresponds to the values from MessageBox
        /// </summary>
        public enum IconType
        {
            /// <summary>
            /// An error message.
            /// </summary>
            Error = 1,
            /// <summary>
            /// A warning message.
            /// </summary>
            Warning,
            /// <summary>
            /// An Informational message.
            /// </summary>
            Information,
            /// <summary>
            /// A question message.
            /// </summary>
            Question
        };

        /// <summary>
        /// Explicit DataMember names are not given, so renaming a property changes its wire name.
        /// </summary>
        private ExtensionDataObject m_extensionData;
        private string m_title;      // Title of the window
        private string m_message;    // Message to be displayed to the user
        /// <summary>
        /// Zero means no timeout; any other value is a count of milliseconds, e.g. 5000 is five
        /// seconds.
        /// </summary>
        private uint m_timeout;      // Timeout in milliseconds ( 0 means infinite)
        /// <summary>
        /// Defaults to 0, which is not a defined IconType because the enum starts at Error = 1; set
        /// Icon explicitly.
        /// </summary>
        private IconType m_icon;     // Icon to be displayed ( Error / Warning / Information / Question )


        #region Public Interface
        
        /// <summary>
        /// Title of the message ( popped up )
        /// </summary>
        [DataMember]
        public string MessageTitle
        {
            get { return m_title; }
            set { m_title = value; }
        }

        /// <summary>
        /// Message to be displayed to the user
        /// </summary>
        [DataMember]
        public string MessageText
        {
            get { return m_message; }
            set { m_message = value; }
        }

        /// <summary>
        /// Timeout in milliseconds. Default value is infinite (i.e 0 ) . 
        /// If user has not responded the notify call will be removed after the desired amount of time.
        /// </summary>
        [DataMember]
        public uint Timeout
        {
            get { return m_timeout; }
            set { m_timeout = value; }
        }

        /// <summary>
        /// Icon to be displayed on the notify  e.g Information, error , question, warning
        /// </summary>
        [DataMember]
        public IconType Icon
        {
            get { return m_icon; }
            set { m_icon = value; }
        }

        /// <summary>
        /// Provides a means to pack the object as much as possible without breaking backward compatibility.
        /// </summary>
        public ExtensionDataObject ExtensionData
        {
            // Keeps unknown members from a newer contract version across a round trip.
            get { return m_extensionData; }
            set { m_extensionData = value; }
        }
        #endregion

    }
}

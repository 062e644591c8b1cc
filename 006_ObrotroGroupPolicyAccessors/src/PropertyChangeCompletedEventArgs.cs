using System;
using System.Collections.Generic;

namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// A class that specifies which properties have changed.
    /// </summary>
    public class PropertyChangeCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// The property, or properties, that have changed.
        /// </summary>
        public IEnumerable<string> PropertiesChanged { get; internal set; }

        /// <summary>
        /// The default constructor.
        /// </summary>
        public PropertyChangeCompletedEventArgs() {}
    }
}

/*
 * Exception whose message names a parameter that already exists; the message is formatted with the
 * invariant culture so its text is the same under every locale.
 */
using System;
using System.Globalization;
using System.Security.Permissions;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    [Serializable]
    class ParameterAlreadyExistsException : Exception
    {
        public ParameterAlreadyExistsException(string name) : base(String.Format(CultureInfo.InvariantCulture, "A parameter with the name '{0}' already exists.", name)) { }
    }
}

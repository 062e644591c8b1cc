using System;
using System.Globalization;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// The unlicensed-use reminder that the controller sends with the policy settings of a
    /// session. The profile is a list of "name=value" pairs separated by ';':
    /// WindowTitle, Message, LogOn (true: show at logon), Periodic (true: repeat) and
    /// Interval (milliseconds between repeats). Unknown names are ignored.
    /// </summary>
    internal sealed class AnnoyanceProfile : IDisposable
    {
        private readonly string m_profile;

        /// <param name="profile">the profile text</param>
        /// <param name="strict">true to throw on a malformed pair instead of skipping it</param>
        public AnnoyanceProfile(string profile, bool strict)
        {
            m_profile = profile ?? string.Empty;
            WindowTitle = string.Empty;
            Message = string.Empty;
            foreach (string pair in m_profile.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = pair.IndexOf('=');
                if (separator <= 0)
                {
                    if (strict)
                    {
                        throw new FormatException("Bad annoyance profile entry: " + pair);
                    }
                    continue;
                }
                string name = pair.Substring(0, separator).Trim();
                string value = pair.Substring(separator + 1).Trim();
                switch (name.ToUpperInvariant())
                {
                    case "WINDOWTITLE":
                        WindowTitle = value;
                        break;
                    case "MESSAGE":
                        Message = value;
                        break;
                    case "LOGON":
                        IsLogOn = bool.Parse(value);
                        break;
                    case "PERIODIC":
                        IsPeriodic = bool.Parse(value);
                        break;
                    case "INTERVAL":
                        Interval = int.Parse(value, CultureInfo.InvariantCulture);
                        break;
                }
            }
        }

        public string WindowTitle { get; private set; }

        public string Message { get; private set; }

        public bool IsLogOn { get; private set; }

        public bool IsPeriodic { get; private set; }

        public int Interval { get; private set; }

        public override string ToString()
        {
            return m_profile;
        }

        public void Dispose()
        {
        }
    }
}

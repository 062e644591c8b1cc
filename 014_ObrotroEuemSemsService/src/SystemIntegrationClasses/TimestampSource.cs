using System;
using Obrotro.Euem.Sems.Library;

namespace Obrotro.Euem.Sems.Service.SystemIntegrationClasses
{
    /// <summary>Local time now, and the local time at which the system tick count had a given value.</summary>
    public class TimestampSource : ITimestampSource
    {
        public DateTime Timestamp
        {
            get { return DateTime.Now; }
        }

        public DateTime TimestampFor(uint tickCount)
        {
            DateTime now = DateTime.Now;
            // Unsigned subtraction gives the elapsed milliseconds across a tick count wrap as well.
            uint elapsed = unchecked((uint)Environment.TickCount - tickCount);
            return now.AddMilliseconds(-(double)elapsed);
        }
    }
}

using System;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>Provides conversion to a managed timestamp.</summary>
    public interface ITimestampSource
    {
        /// <summary>Timestamp returns the current timestamp.</summary>
        DateTime Timestamp { get; }

        /// <summary>TimestampFor returns a converted timestamp for the specified tick count.</summary>
        /// <param name="tickCount">The tick count (in milliseconds) since the system was started.</param>
        /// <returns>The converted managed timestamp.</returns>
        DateTime TimestampFor(uint tickCount);
    }
}

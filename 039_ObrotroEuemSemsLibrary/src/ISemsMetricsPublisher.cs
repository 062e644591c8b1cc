using System;
using Obrotro.Euem.Sems.Library.MetricsPublishing;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>Provides access to the collation and publication source for the metrics.</summary>
    public interface ISemsMetricsPublisher
    {
        /// <summary>Publish schedules an asynchronous event for the current metric.</summary>
        /// <param name="sender">The object source of the event.</param>
        /// <param name="e">The arguments used for the event.
        /// The class should inherit from SemsMetricsPublishingEventArgs.</param>
        void Publish(object sender, SemsMetricsPublishingEventArgs e);

        /// <summary>Register adds an event handler for the object's event.</summary>
        /// <typeparam name="T">
        /// The event type, which must be derived from SemsMetricsPublishingEventArgs.
        /// </typeparam>
        /// <param name="eventListener">The eventHandler for the event.</param>
        void Register<T>(EventHandler<T> eventListener) where T : SemsMetricsPublishingEventArgs;

        /// <summary>Unregisters removes an event handler from the object's event.</summary>
        /// <typeparam name="T">
        /// The event type, which must be derived from SemsMetricsPublishingEventArgs.
        /// </typeparam>
        /// <param name="eventListener">The eventHandler for the event.</param>
        void Unregister<T>(EventHandler<T> eventListener) where T : SemsMetricsPublishingEventArgs;
    }
}

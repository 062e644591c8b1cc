/*
 * Type-keyed publish/subscribe hub for metric events. Register wraps each listener in a handler
 * that catches and traces its exceptions, then subscribes that wrapper to a lazily created
 * publisher for the listener's event type. Publish walks from the event's runtime type up to the
 * common base event type, notifying the publisher at each level. A listener registered for a base
 * type therefore also receives every derived event. A per-listener count lets repeated Register
 * calls be undone one Unregister at a time.
 */
using System;
using System.Collections.Generic;
using Obrotro.Euem.Sems.Library.MetricsPublishing;
using Obrotro.Euem.Sems.Library.Tracing;

namespace Obrotro.Euem.Sems.Library
{
    class SemsMetricsPublisher : ISemsMetricsPublisher
    {
        /// <summary>
        /// The point where the upward walk in the private Publish stops.
        /// </summary>
        private static readonly Type baseType = typeof(SemsMetricsPublishingEventArgs);
        private readonly ISemsTrace trace;
        /// <summary>
        /// Keyed by the exact event type a listener registered for; an entry is created on first
        /// Register or Unregister for that type.
        /// </summary>
        private readonly Dictionary<Type, IPublisher> publishers = new Dictionary<Type, IPublisher>();
        /// <summary>
        /// Maps each listener delegate to its wrapper. Delegates compare equal by target and
        /// method, so registering an equal delegate again reuses the same wrapper.
        /// </summary>
        private readonly Dictionary<Delegate, object> handlerMap = new Dictionary<Delegate, object>();

        internal SemsMetricsPublisher(ISemsObjectFactory factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            this.trace = factory.CreateISemsTrace();
        }

        /// <summary>
        /// A null listener is ignored. Each call adds the wrapper to the publisher's event once
        /// more, so a listener registered twice runs twice per event until it is unregistered
        /// twice.
        /// </summary>
        public void Register<T>(EventHandler<T> eventListener) where T : SemsMetricsPublishingEventArgs
        {
            if (eventListener == null)
            {
                return;
            }

            RobustEventHandler<T> handler;

            if (handlerMap.ContainsKey(eventListener))
            {
                handler = handlerMap[eventListener] as RobustEventHandler<T>;
            }
            else
            {
                handler = new RobustEventHandler<T>(this, eventListener);
                handlerMap.Add(eventListener, handler);
            }

            // Counts how many times the wrapper is subscribed, so Unregister knows when to drop
            // the map entry.
            handler.activeHandlerCount++;
            GetPublisherFor<T>().OnPublish += handler.Republish;
        }

        /// <summary>
        /// A null or never-registered listener is ignored. Each call removes one subscription, and
        /// the map entry is dropped when the count reaches zero.
        /// </summary>
        public void Unregister<T>(EventHandler<T> eventListener) where T : SemsMetricsPublishingEventArgs
        {
            if (eventListener == null)
            {
                return;
            }

            if (handlerMap.ContainsKey(eventListener))
            {
                var handler = handlerMap[eventListener] as RobustEventHandler<T>;

                // Obtained through GetPublisherFor, which creates an empty publisher for the type
                // if none exists yet.
                GetPublisherFor<T>().OnPublish -= handler.Republish;

                if (--handler.activeHandlerCount == 0)
                {
                    handlerMap.Remove(eventListener);
                }
            }
        }
        
        /// <summary>
        /// Publishes the event to the publishers registered for its own type and
        /// for each of its base types up to SemsMetricsPublishingEventArgs.
        /// </summary>
        /// <param name="semsEvent"></param>
        /// <param name="sender"></param>
        public void Publish(object sender, SemsMetricsPublishingEventArgs semsEvent)
        {
            if (sender == null)
            {
                throw new ArgumentNullException("sender");
            }

            if (semsEvent == null)
            {
                throw new ArgumentNullException("semsEvent");
            }

            Publish(sender, semsEvent.GetType(), semsEvent);
        }

        /// <summary>
        /// Publishes at the current type, then recurses to its base type. For example, a
        /// SemsRoundtripEventArgs is handed first to listeners of that type and then to listeners
        /// of SemsMetricsPublishingEventArgs. Levels with no publisher are skipped without tracing.
        /// </summary>
        private void Publish(object sender, Type eventType, SemsMetricsPublishingEventArgs semsEvent)
        {

            if (publishers.ContainsKey(eventType))
            {
                trace.WriteLine(SemsTraceComponent.MetricPublication, SemsTraceMetric.MetricAgnostic,
                                "Publishing {0} event as {1}", semsEvent.GetType(), eventType);
                trace.WriteLine(SemsTraceComponent.MetricPublication, SemsTraceMetric.MetricAgnostic,
                                "Published event is {0}", semsEvent);
                IPublisher publisher = publishers[eventType];

                publisher.Publish(sender, semsEvent);
            }

            // If the original eventType was not the base SemsMetricsPublishingEventArgs class then
            // we recursively invoke Publish 
            if (!eventType.Equals(baseType))
            {
                // The walk always reaches baseType, because every published event derives from it,
                // so the recursion ends.
                Publish(sender, eventType.BaseType, semsEvent);
            }

        }

        /// <summary>
        /// Returns the publisher for exactly T, creating and storing it on first use so that later
        /// Publish calls find it by type.
        /// </summary>
        private GenericPublisher<T> GetPublisherFor<T>() where T : SemsMetricsPublishingEventArgs
        {
            GenericPublisher<T> genericPublisher;
            Type type = typeof(T);
            if (publishers.ContainsKey(type))
            {
                genericPublisher = publishers[type] as GenericPublisher<T>;
                trace.WriteLine(SemsTraceComponent.MetricPublication, SemsTraceMetric.MetricAgnostic,
                                "Found publisher for {0}: {1}",
                                type,
                                genericPublisher);
                return genericPublisher;
            }
            
            genericPublisher = new GenericPublisher<T>();
            publishers[type] = genericPublisher;
            
            trace.WriteLine(SemsTraceComponent.MetricPublication, SemsTraceMetric.MetricAgnostic,
                            "Created new publisher for {0}: {1}",
                            type,
                            genericPublisher);
            return genericPublisher;
        }

        /// <summary>
        /// Holds the subscribed wrappers for one event type as a single multicast event.
        /// </summary>
        private class GenericPublisher<T> : IPublisher where T : SemsMetricsPublishingEventArgs
        {
            internal delegate void HandlerDelegate(object sender, T semsEvent);

            private event HandlerDelegate onPublish;
            
            internal event HandlerDelegate OnPublish
            {
                add { onPublish += value; }
                remove { onPublish -= value; }
            }

            internal void Publish(object sender, T instance)
            {
                // Nothing is invoked when there are no subscribers or when the event could not be
                // cast to T.
                if (onPublish != null && instance != null)
                {
                    onPublish(sender, instance);
                }
            }

            /// <summary>
            /// Non-generic entry used by SemsMetricsPublisher.Publish; 'as T' turns a mismatched
            /// event into null, which the typed overload ignores.
            /// </summary>
            public void Publish(object sender, SemsMetricsPublishingEventArgs instance)
            {
                this.Publish(sender, instance as T);
            }

        }

        /// <summary>
        /// Wraps a listener so that an exception it throws is traced and swallowed. Because of
        /// this, the remaining subscribers still run and the exception never reaches the caller of
        /// Publish.
        /// </summary>
        private sealed class RobustEventHandler<T> where T : SemsMetricsPublishingEventArgs
        {
            private readonly EventHandler<T> HandleSemsEvent;
            private readonly ISemsTrace trace;
            /// <summary>
            /// Number of current subscriptions of this wrapper, changed only by Register and
            /// Unregister.
            /// </summary>
            internal int activeHandlerCount;

            public RobustEventHandler(SemsMetricsPublisher publisher, EventHandler<T> handler)
            {
                this.HandleSemsEvent = handler;
                this.trace = publisher.trace;
            }

            internal void Republish(object sender, T semsEvent)
            {
                try
                {
                    HandleSemsEvent(sender, semsEvent);
                    trace.WriteLine(SemsTraceComponent.MetricPublication, SemsTraceMetric.MetricAgnostic,
                                    "Published {0} event successfully", semsEvent.GetType());
                }
                catch (Exception exception)
                {
                    trace.WriteLine(SemsTraceComponent.MetricPublication, SemsTraceMetric.MetricAgnostic,
                                    "Publishing {0} event failed: {1}", semsEvent.GetType(), exception);
                }
            }
        }
        
        /// <summary>
        /// Lets the publishers dictionary hold GenericPublisher instances of different T behind one
        /// non-generic call.
        /// </summary>
        private interface IPublisher
        {
            void Publish(object sender, SemsMetricsPublishingEventArgs instance);
        }
    }
}

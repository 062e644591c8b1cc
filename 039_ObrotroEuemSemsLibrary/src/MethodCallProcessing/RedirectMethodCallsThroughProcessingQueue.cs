namespace Obrotro.Euem.Sems.Library.MethodCallProcessing
{
    using System;
    using System.Reflection;
    using System.Runtime.Remoting.Messaging;
    using System.Runtime.Remoting.Proxies;
    using System.Security.Permissions;
    using Obrotro.Euem.Sems.Library.Tracing;

    /// <summary>
    /// Class for overriding a class's functionality to redirect certain method calls to a processing queue.
    /// </summary>
    /// <remarks>See ILogger for information on how to set this up to work with .NET remoting</remarks>
    /// <typeparam name="T">Type to proxy for</typeparam>
    [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
    internal class RedirectMethodCallsThroughProcessingQueue<T> : RealProxy where T : MarshalByRefObject
    {
        /// <summary>
        /// Queue to put method calls onto.
        /// </summary>
        private readonly IMethodCallProcessingQueue queue;

        /// <summary>
        /// The ISemsTrace instance to use for all calls to log trace output.
        /// </summary>
        private readonly ISemsTrace trace;

        /// <summary>
        /// Reference to actual object we are effectively proxying for.
        /// </summary>
        private readonly T real;

        /// <summary>
        /// The type to queue method calls ON.
        /// </summary>
        private readonly Type queueType;

        /// <summary>
        /// Constructor for RedirectMethodCallsThroughProcessingQueue.
        /// </summary>
        /// <param name="factory">Factory to use for object creation</param>
        /// <param name="queue">The processing queue of interest.</param>
        /// <param name="real">Reference to actual object we are effectively proxying for.</param>
        /// <param name="queueType">The type to queue method calls ON.</param>
        internal RedirectMethodCallsThroughProcessingQueue(ISemsObjectFactory factory,
                                                           IMethodCallProcessingQueue queue,
                                                           T real,
                                                           Type queueType)
            : base(typeof(T))
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            if (queue == null)
            {
                throw new ArgumentNullException("queue");
            }

            if (real == null)
            {
                throw new ArgumentNullException("real");
            }

            if (queueType == null)
            {
                throw new ArgumentNullException("queueType");
            }

            this.trace = factory.CreateISemsTrace();
            this.queue = queue;
            this.real = real;
            this.queueType = queueType;
        }

        #region RealProxy Method Overrides

        /// <summary>
        /// Invoke method to redirect methods to.
        /// </summary>
        /// <param name="msg">Message object on which to invoke method call indicating
        /// the method, the arguments and the location to invoke with.</param>
        /// <returns>System.Runtime.Remoting.Messaging.IMessage reference indicating a return message </returns>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage methodCallMsg = (IMethodCallMessage)msg;
            object returnValue = null;

            // determine if the method the message is for is declared on the type we want to queue
            // for
            var type = methodCallMsg.MethodBase.DeclaringType;
            // Only methods declared on queueType are candidates for queueing.
            // Inherited members and members of other interfaces are invoked directly.
            // Mono reports the class's method for a call made through the interface; such a method
            // counts as declared on queueType when it implements one of queueType's members.
            var methodIsDeclaredOnInterface = (type == queueType) || (queueType.IsAssignableFrom(type) &&
                Array.Exists(type.GetInterfaceMap(queueType).TargetMethods, m => m.MethodHandle == methodCallMsg.MethodBase.MethodHandle));

            this.trace.WriteLine(SemsTraceComponent.MethodRedirection, SemsTraceMetric.NotMetricRelated,
                "Method '{0}' is declared on type '{1}'.", methodCallMsg.MethodName, type);

            // see if the method is marked as queued or not - this is checked because we might want to
            // handle a specific method call ourselves, and not have it queued on the queue...
            if (methodIsDeclaredOnInterface)
            {
                // Attributes are read from T's implementation of the exact member that was called.
                var method = FindImplementation(methodCallMsg.MethodBase);
                var attributes = method.GetCustomAttributes(typeof(QueuedMethodAttribute), true);
                if (attributes.Length > 0)
                {
                    var attribute = (QueuedMethodAttribute)attributes[0];
                    methodIsDeclaredOnInterface = attribute.Value;
                }
            }

            // Queue all method calls to objects of the right type...
            if (methodIsDeclaredOnInterface)
            {
                this.trace.WriteLine(SemsTraceComponent.MethodRedirection, SemsTraceMetric.NotMetricRelated,
                    "Method call to method '{0}' with arguments '{1}' is for the class/interface we are proxying, so queueing onto the queue.",
                    methodCallMsg.MethodName, methodCallMsg.Args);

                // A queued call returns to the caller at once with a null return value. Any
                // exception it later throws is traced on the worker thread and never reaches the
                // caller.
                this.queue.AddMethod(this.real, methodCallMsg.MethodName, methodCallMsg.Args);
            }
            else // ...but leave method calls that are fine in the invoking thread
            {
                this.trace.WriteLine(SemsTraceComponent.MethodRedirection, SemsTraceMetric.NotMetricRelated,
                    "Method call to method '{0}' with arguments '{1}' is not for the class/interface we are proxying or is marked for direct call, so dealing with the call directly.",
                    methodCallMsg.MethodName, methodCallMsg.Args);
                try
                {
                    returnValue = methodCallMsg.MethodBase.Invoke(this.real, methodCallMsg.Args);
                }
                catch (TargetInvocationException tie)
                {
                    this.trace.WriteLine(
                        SemsTraceComponent.MethodRedirection,
                        SemsTraceMetric.NotMetricRelated,
                        "Redircting call to method '{0}' with arguments '{1}' threw an exception:\n{2}.",
                        methodCallMsg.MethodName,
                        methodCallMsg.Args,
                        tie.ToString());

                    // We need to throw the inner exception here so that the exception thrown by the method being
                    // called - and NOT the exception caused by the method call being "intercepted" by remoting -
                    // is propogated up the call stack. If this doesn't happen, then the SEMS COM classes won't
                    // pick up on these exceptions being thrown, and won't log them for diagnostics purposes.
                    throw tie.InnerException;
                }
            }

            // The return message carries no out arguments, so ref and out parameters are not
            // copied back to the caller.
            return new ReturnMessage(returnValue, null, 0, null, methodCallMsg);
        }
        #endregion

        /// <summary>
        /// Finds the method on T that implements the given called member.
        /// </summary>
        /// <param name="called">The member that was called through the proxy.</param>
        /// <returns>The implementing method, or the called member if none is found.</returns>
        private static MethodBase FindImplementation(MethodBase called)
        {
            var declaring = called.DeclaringType;
            if (declaring.IsInterface)
            {
                var map = typeof(T).GetInterfaceMap(declaring);
                for (int i = 0; i < map.InterfaceMethods.Length; i++)
                {
                    if (map.InterfaceMethods[i].MethodHandle == called.MethodHandle)
                    {
                        return map.TargetMethods[i];
                    }
                }

                return called;
            }

            var parameterTypes = Array.ConvertAll(called.GetParameters(), p => p.ParameterType);
            var method = typeof(T).GetMethod(called.Name,
                                             BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static,
                                             null, parameterTypes, null);
            return (MethodBase)method ?? called;
        }

    }
}

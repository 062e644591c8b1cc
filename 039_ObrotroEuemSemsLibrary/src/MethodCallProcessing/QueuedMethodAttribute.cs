namespace Obrotro.Euem.Sems.Library.MethodCallProcessing
{
    using System;

    /// <summary>
    /// Attribute to use to indicide that a method should directly be processed directly rather than possibly being
    /// queued on a <see cref="Obrotro.Euem.Sems.Library.MethodCallProcessing.RedirectMethodCallsThroughProcessingQueue{T}">RedirectMethodCallsThroughProcessingQueue&lt;T&gt;</see>
    /// instance.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class QueuedMethodAttribute : Attribute
    {

        /// <summary>
        /// Flag to indicate whether to queue a method or process it directly.
        /// </summary>
        private bool value;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="value">flag to indicate whether to queue a method or process it directly.</param>
        public QueuedMethodAttribute(bool value)
        {
            // True means the method is queued. False means it is called directly on the caller's
            // thread even when it is declared on the queued type.
            this.value = value;
        }

        /// <summary>
        /// Value to indicate whether to queue a method or process it directly.
        /// </summary>
        public bool Value
        {
            get
            {
                return this.value;
            }
        }
    }
}

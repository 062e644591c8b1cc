using System;

namespace Obrotro.Fenvavel.FenvavelController.DynamicDataStore
{
    /// <summary>
    /// This exception is thrown when a worker id is looked up on
    /// the data store and is not found.
    /// </summary>
    public class WorkerNotFoundException : Exception
    {
        /// <summary>
        /// Creates a new instance of the WorkerNotFoundException object
        /// </summary>
        /// <param name="workerId">The worker id that was not found</param>
        public WorkerNotFoundException(string workerId)
            : base("Worker with worker id " + workerId + " cannot be found")
        {
        }
    }
}

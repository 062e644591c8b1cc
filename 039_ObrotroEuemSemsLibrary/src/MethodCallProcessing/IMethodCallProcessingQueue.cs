/*
 * Queues calls given as a target, a method name and arguments, and reports its length, the calls
 * dropped at its limit and when it is empty.
 */
using System.Threading;

namespace Obrotro.Euem.Sems.Library.MethodCallProcessing
{
    public interface IMethodCallProcessingQueue
    {
        void Start();

        void AddMethod(object obj, string name, object[] args);

        uint MethodsDroppedDueToQueueLengthLimit { get; }

        WaitHandle EmptyQueueWaitHandle { get; }

        int QueueLength { get; }
    }
}

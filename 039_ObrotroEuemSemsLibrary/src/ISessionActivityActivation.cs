/*
 * Adds the calls that announce each activity. SessionStatusReceiver makes the disconnection and
 * termination calls.
 */
namespace Obrotro.Euem.Sems.Library
{
    public interface ISessionActivityActivation : ISessionActivity
    {
        void ClientDisconnected(object sender, string winstationName);
        void SessionDisconnected(object sender);
        void SessionTerminated(object sender);
        void SessionReconnected(object sender);
    }
}

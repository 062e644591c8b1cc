using Obrotro.Fenvavel.WorkstationAgent;

namespace Tests.Agent
{
    /// <summary>
    /// The Workstation Agent as the service host starts and stops it (AgentService.OnStart, OnStop).
    /// </summary>
    internal sealed class TestAgentService : AgentService
    {
        public void Start()
        {
            OnStart(new string[0]);
        }

        public void StopService()
        {
            OnStop();
        }
    }
}

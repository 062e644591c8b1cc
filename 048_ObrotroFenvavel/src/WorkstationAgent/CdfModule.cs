/*
 * Marks the agent's tracing module for installer discovery under the attribute's name and GUID;
 * the class adds no behaviour.
 */
using Obrotro.Fenvavel.Protocol.Controller;
using Obrotro.Fenvavel.Protocol.Worker;
using Obrotro.Diagnostics;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    [TracingModuleAttribute("FenvavelWorkerAgent", "D076AEAB-F744-4154-94E0-C64DD3F73BB6")]
    [System.ComponentModel.RunInstaller(true)]
    class CdfModule : TraceModule
    {
        public CdfModule()
        {
        }
    }
}

using System.ComponentModel;
using Obrotro.Diagnostics;

namespace Obrotro.GroupPolicy.Accessors
{
    // A baseline tracing module only used to identify this library to the
    // Obrotro Diagnostic Facility (CDF).

    [TracingModuleAttribute("MX_GroupPolicy_Accessors", "11EC8668-9519-45B8-9EB4-DB5C2CD1596F")]
    [RunInstaller(true)]
    public class AccessorsTraceModule : TraceModule
    {
    }
}

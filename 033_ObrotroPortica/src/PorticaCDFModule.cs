using Obrotro.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    /// The trace module of the service; PorticaInstaller installs it with the service.
    /// </summary>
    [TracingModule("PORTICA_PicaSvc", "E96ED237-9323-41F1-9078-72A975D74D76")]
    public class PorticaCDFModule : TraceModule
    {
    }
}

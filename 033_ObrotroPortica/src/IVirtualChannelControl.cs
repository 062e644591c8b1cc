/*
 * Contract for starting, stopping, binding, unbinding and configuring a virtual channel, with each
 * operation reporting success as a bool.
 */
namespace Obrotro.Portica
{
    internal interface IVirtualChannelControl
    {
        bool Start();
        bool Stop();
        bool Bind(ref IOCTL_CDM_BIND_INFO bindInfo);
        bool Unbind(ref IOCTL_CDM_UNBIND_INFO unbindInfo);
        bool SetConfiguration();
    }
}

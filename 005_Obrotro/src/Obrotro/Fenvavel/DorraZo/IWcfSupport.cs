using System.ServiceModel;

namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// Helpers that read the caller's details from a WCF call (see <see cref="WcfSupport"/>).
    /// </summary>
    public interface IWcfSupport
    {
        string FindClientFriendlyIPAddress(OperationContext context);
    }
}

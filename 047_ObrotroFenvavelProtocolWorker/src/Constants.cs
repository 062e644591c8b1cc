/*
 * Holds the XML namespace shared by every data and service contract here.
 */
namespace Obrotro.Fenvavel.Protocol.Worker
{
    static internal class Constants
    {
        internal const string TRINITY_NAMESPACE = "http://schemas.obrotro.com/CBP";
    }
}

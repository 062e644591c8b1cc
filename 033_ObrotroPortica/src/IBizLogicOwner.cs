/*
 * Exposes the per-session GinaServer, DisplayManager and session id that business-logic handlers
 * receive as their owner.
 */
namespace Obrotro.Portica
{
    interface IBizLogicOwner
    {
        GinaServer GinaServer { get; }
        DisplayManager DisplayManager { get; }
        int SessionId { get; }
    }
}

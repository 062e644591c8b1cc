/*
 * Callback type registered through IStackController.AddDeletedSessionEventHandler, receiving a
 * stackContollerChangeNotfication.
 */
namespace Obrotro.Fenvavel.WorkstationAgent
{
    public delegate void DeleteSessionEventHandler(stackContollerChangeNotfication deletedSessionInfo);
}

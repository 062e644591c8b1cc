/*
 * Registers an object as a COM class factory and removes that registration.
 */
namespace Obrotro.Fenvavel.WorkstationAgent
{
     public  interface IComClassFactoryRegistration
    {
         void RegisterFactoryWithCom(object instance);

        void UnregisterFactoryFromCom();
    }
}

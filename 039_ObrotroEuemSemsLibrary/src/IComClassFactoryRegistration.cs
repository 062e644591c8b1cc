/*
 * Registers an object as the COM class factory, then withdraws it.
 */
namespace Obrotro.Euem.Sems.Library
{
    public interface IComClassFactoryRegistration
    {
        void RegisterFactoryWithCom(object instance);
        void UnregisterFactoryFromCom();
    }
}

/*
 * Hands out the smart card redirection figures for one session.
 */
namespace Obrotro.Euem.Sems.Library
{
    public interface ISemsExternalSmcProvider
    {
        ISmcSession GetSmcSession(uint sessionId); 
    }
}

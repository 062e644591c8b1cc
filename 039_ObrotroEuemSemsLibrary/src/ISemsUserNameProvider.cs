namespace Obrotro.Euem.Sems.Library
{
    /// <summary>Provides user name of a session.</summary>
    public interface ISemsUserNameProvider
    {
        /// <summary>
        /// May return null when the name is not yet known; SessionStatusReceiver substitutes
        /// "&lt;UNKNOWN&gt;".
        /// </summary>
        string GetUserName(uint sessionId);
    }
}

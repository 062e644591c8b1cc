namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// Gives the timeout before each next retry; Reset starts the sequence again.
    /// </summary>
    public interface IRetryAlgorithm
    {
        int NextRetryTimeout(object state);
        void Reset();
    }
}

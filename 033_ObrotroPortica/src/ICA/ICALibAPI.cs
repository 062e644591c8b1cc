namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// The ICA library entry points that an ICACommand is run through.
    /// </summary>
    class ICALibAPI
    {
    }
}

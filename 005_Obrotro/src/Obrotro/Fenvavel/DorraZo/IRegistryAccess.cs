namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// Reads registry values, the policy value taking precedence (see <see cref="RegistryAccess"/>).
    /// </summary>
    public interface IRegistryAccess
    {
        object ReadValue(string valuePath, RegistryAccessCacheSetting cache);
        object ReadValue(string valuePath, RegistryAccessCacheSetting cache, object defaultValue);
    }
}

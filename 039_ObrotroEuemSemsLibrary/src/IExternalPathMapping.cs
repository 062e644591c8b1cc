namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Provides native dependencies for the ISemsProcessPathMapper implementation.
    /// </summary>
    public interface IExternalPathMapping
    {
        /// <summary>GetDeviceForDriveLetter returns the device name for the specified drive letter.</summary>
        /// <param name="drive">The letter which corresponds to a drive (A-Z).</param>
        /// <returns>The name of the device which represents the drive.</returns>
        string GetDeviceForDriveLetter (char drive);
    }
}

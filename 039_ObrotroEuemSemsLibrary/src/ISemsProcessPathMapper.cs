namespace Obrotro.Euem.Sems.Library
{
    /// <summary>ISemsProcessPathMapper permits mapping the device path to the DOS path.</summary>
    public interface ISemsProcessPathMapper
    {
        /// <summary>Initialize initializes any state used by this instance.</summary>
        void Initialize();

        /// <summary>MapPath maps the device path to DOS path.</summary>
        /// <param name="devicePath"> The device path to map. </param>
        /// <returns>The mapped path.</returns>
        string MapPath(string devicePath);

        /// <summary> Provides the operations required to perform the mapping. </summary>
        IExternalPathMapping SemsExternalPathMapping { get; }
    }
}

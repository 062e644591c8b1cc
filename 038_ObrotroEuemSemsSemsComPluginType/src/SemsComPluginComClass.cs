using System;
using System.Runtime.InteropServices;

namespace Obrotro.Euem.Sems.SemsComPluginTypes
{
    /// <summary>
    /// The coclass that COM clients activate to reach the plug-in; its CLSID is the GUID of the
    /// plug-in class whose factory the SEMS service registers.
    /// </summary>
    [ComImport]
    [Guid("8234912E-2BF4-46b0-9C6A-F923F1D1D4C9")]
    public class SemsComPluginComClass
    {
    }
}

/*
 * Carries one named value to COM callers: the name marshals as a BSTR and the value, any object,
 * as a VARIANT.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Euem.Sems.SemsComPluginTypes
{
    [Guid("C6C368B8-4212-44ec-9399-A1D386464641")]
    [ComVisible (true)]
    public struct SemsPublishedDataParameter
    {
        [MarshalAs(UnmanagedType.BStr)]public string parameterName;
        [MarshalAs(UnmanagedType.Struct)] public object parameterValue;
    }
}

/*
 * Three cache modes for registry reads; with no explicit values they number 0, 1 and 2 in
 * declaration order.
 */
using System;using System.Runtime;using System.Collections;using System.Collections.Generic;using System.Configuration;using System.Diagnostics;using System.Globalization;using System.IO;using System.Reflection;using System.Security.Cryptography;using System.ServiceModel;using System.ServiceModel.Configuration;using System.ServiceModel.Description;using System.Text.RegularExpressions;using System.Runtime.InteropServices;using Microsoft.Win32;using Obrotro.Diagnostics;

namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// Specifies how the registry is read in the different cache modes.
    /// </summary>
    public enum RegistryAccessCacheSetting
    {
        /// <summary>
        /// ReadOnce is 0, so an unset field of this type defaults to it.
        /// </summary>
        ReadOnce,
        Automatic,
        AlwaysRead,
    }
}

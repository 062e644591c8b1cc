/*
 * Application exception carrying a plugin loading error message.
 */
using System;

namespace Obrotro.Euem.Sems.Library
{
    class PluginLoaderException : ApplicationException
    {
        public PluginLoaderException(String msg) : base(msg)
        { }
    }
}

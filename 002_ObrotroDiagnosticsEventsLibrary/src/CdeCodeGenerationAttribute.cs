using System;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.Diagnostics.Events.Library
{
    /// <summary>
    /// An attribute that can be applied to any class. It is currently used to tell the CDE code generator that
    /// any event descriptors applied to an event source itself (i.e. interface) should also be defined on a 
    /// derived event source. This is how we achieve the ability to define base events that are inherited by multiple
    /// derived event sources.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple=true, Inherited=false)]
    public class CdeCodeGenerationAttribute : Attribute
    {
        /// <summary>
        /// The default constructor.
        /// </summary>
        public CdeCodeGenerationAttribute()
        {
        }
    }
}

// Stand-in for WMI as the host of a WMI.NET provider (Provider Extensions 2.0): it does WMI's
// part for a query and no more. It finds the provider's [ManagementEntity] classes, creates their
// instances as WMI would (a Singleton class through its parameterless [ManagementBind]
// constructor, any other class through its static [ManagementEnumerator] method) and reads each
// instance's [ManagementKey] and [ManagementProbe] properties.
// The attributes are read from the assembly's metadata (Mono.Cecil): Mono's runtime has no
// System.Management.Instrumentation attribute types, so reflection cannot read them.
//
//   mono WmiHost.exe <provider assembly> [WMI class name ...]
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mono.Cecil;

namespace WmiHost
{
    /// <summary>
    /// One instance of a WMI class: its property values in the order of the class (keys first).
    /// </summary>
    public class WmiInstance
    {
        public string ClassName;
        public List<KeyValuePair<string, object>> Properties = new List<KeyValuePair<string, object>>();

        public object this[string name]
        {
            get { return Properties.First(p => p.Key == name).Value; }
        }
    }

    /// <summary>
    /// A [ManagementEntity] class of the provider.
    /// </summary>
    public class WmiClass
    {
        public string Name;
        public bool Singleton;
        public Type Type;
        public string Enumerator;
        public List<string> Keys = new List<string>();
        public List<string> Probes = new List<string>();

        /// <summary>
        /// A class that WMI can list: a singleton or one with an enumerator.
        /// </summary>
        public bool CanEnumerate
        {
            get { return Singleton || Enumerator != null; }
        }
    }

    public static class Host
    {
        const string Ns = "System.Management.Instrumentation.";

        static CustomAttribute Find(Mono.Cecil.ICustomAttributeProvider member, string name)
        {
            return member.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == Ns + name);
        }

        static object Named(CustomAttribute a, string name)
        {
            foreach (Mono.Cecil.CustomAttributeNamedArgument p in a.Properties)
            {
                if (p.Name == name) return p.Argument.Value;
            }
            return null;
        }

        /// <summary>
        /// The provider's WMI classes, in the order of its metadata.
        /// </summary>
        public static List<WmiClass> GetClasses(string assemblyPath)
        {
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            List<WmiClass> classes = new List<WmiClass>();
            using (ModuleDefinition module = ModuleDefinition.ReadModule(assemblyPath))
            {
                foreach (TypeDefinition type in module.GetTypes())
                {
                    CustomAttribute entity = Find(type, "ManagementEntityAttribute");
                    if (entity == null) continue;
                    WmiClass c = new WmiClass
                    {
                        Name = (string)Named(entity, "Name") ?? type.Name,
                        Singleton = (bool)(Named(entity, "Singleton") ?? false),
                        Type = assembly.GetType(type.FullName.Replace('/', '+'), true)
                    };
                    MethodDefinition enumerator = type.Methods.FirstOrDefault(m => m.IsStatic && Find(m, "ManagementEnumeratorAttribute") != null);
                    c.Enumerator = enumerator == null ? null : enumerator.Name;

                    // properties of the class and its bases; an override counts once, where it
                    // stands nearest to the class
                    for (TypeDefinition t = type; t != null; t = t.BaseType != null && t.BaseType.Scope == module ? t.BaseType.Resolve() : null)
                    {
                        foreach (PropertyDefinition p in t.Properties)
                        {
                            if (c.Keys.Contains(p.Name) || c.Probes.Contains(p.Name)) continue;
                            if (Find(p, "ManagementKeyAttribute") != null) c.Keys.Add(p.Name);
                            else if (Find(p, "ManagementProbeAttribute") != null) c.Probes.Add(p.Name);
                        }
                    }
                    classes.Add(c);
                }
            }
            return classes;
        }

        /// <summary>
        /// The instances of a class as a WMI enumeration gives them.
        /// </summary>
        public static List<WmiInstance> Enumerate(WmiClass c)
        {
            IEnumerable objects;
            if (c.Singleton)
            {
                objects = new object[] { Activator.CreateInstance(c.Type, true) };
            }
            else
            {
                MethodInfo m = c.Type.GetMethod(c.Enumerator, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                objects = (IEnumerable)m.Invoke(null, null);
            }

            List<WmiInstance> instances = new List<WmiInstance>();
            foreach (object o in objects)
            {
                WmiInstance instance = new WmiInstance { ClassName = c.Name };
                foreach (string name in c.Keys.Concat(c.Probes))
                {
                    PropertyInfo p = c.Type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .First(x => x.Name == name);
                    object value;
                    try { value = p.GetValue(o, null); }
                    catch (TargetInvocationException x) { value = "<" + x.InnerException.GetType().Name + ": " + x.InnerException.Message + ">"; }
                    instance.Properties.Add(new KeyValuePair<string, object>(name, value));
                }
                instances.Add(instance);
            }
            return instances;
        }

        /// <summary>
        /// The instances of the named class of the provider.
        /// </summary>
        public static List<WmiInstance> Query(string assemblyPath, string className)
        {
            WmiClass c = GetClasses(assemblyPath).First(x => x.Name == className);
            return Enumerate(c);
        }

        static string Format(object value)
        {
            if (value == null) return "(null)";
            if (value is byte[]) return BitConverter.ToString((byte[])value);
            if (value is Array) return "{" + string.Join(", ", ((Array)value).Cast<object>().Select(Format)) + "}";
            return value.ToString();
        }

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: WmiHost.exe <provider assembly> [WMI class name ...]");
                return 2;
            }
            foreach (WmiClass c in GetClasses(args[0]))
            {
                if (args.Length > 1 && !args.Skip(1).Contains(c.Name)) continue;
                if (!c.CanEnumerate)
                {
                    Console.WriteLine("{0}: base class, no instances of its own", c.Name);
                    continue;
                }
                List<WmiInstance> instances = Enumerate(c);
                Console.WriteLine("{0}: {1} instance(s)", c.Name, instances.Count);
                foreach (WmiInstance i in instances)
                {
                    Console.WriteLine("  instance of {0}", c.Name);
                    foreach (KeyValuePair<string, object> p in i.Properties)
                    {
                        Console.WriteLine("    {0} = {1}", p.Key, Format(p.Value));
                    }
                }
            }
            return 0;
        }
    }
}

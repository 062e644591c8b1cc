using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("Obrotro VDA Welcome Screen")]
[assembly: AssemblyProduct("Obrotro VDA Welcome Screen")]
[assembly: InternalsVisibleTo("Tests")]

using System.Runtime.CompilerServices;

// The tests build the service's drive query as the service does.
[assembly: InternalsVisibleTo("Tests")]

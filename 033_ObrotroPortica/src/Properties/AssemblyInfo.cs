using System.Runtime.CompilerServices;

// The tests (tests/Portica) drive the service's internal classes.
[assembly: InternalsVisibleTo("Tests")]

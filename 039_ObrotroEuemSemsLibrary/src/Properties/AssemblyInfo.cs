using System.Runtime.CompilerServices;

// The service executable builds the library's object factory and sets up the product information;
// the tests build the factory as the service does.
[assembly: InternalsVisibleTo("SemsService")]
[assembly: InternalsVisibleTo("Tests")]

using System.Runtime.CompilerServices;

// The tests reach internal members such as the local structured-output modes.
[assembly: InternalsVisibleTo("Velrinex.Tests")]

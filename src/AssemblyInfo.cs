using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("cvAgent.Tests")]

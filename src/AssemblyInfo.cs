using System.Reflection;

[assembly: AssemblyTitle("PelteTec")]
[assembly: AssemblyVersion("2.7.0.0")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("LandaTix.Tests")]

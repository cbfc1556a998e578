using System.Runtime.CompilerServices;

// The tests drive the program's internal jobs (such as Mechanics.Import) as the program does.
[assembly: InternalsVisibleTo("ZvitShared.Tests")]

using System.Runtime.CompilerServices;

// Host-side Initialise/Tick/Quit members are internal; the example host and the tests start the
// services as the studio host did.
[assembly: InternalsVisibleTo("SolbeTec.Example")]
[assembly: InternalsVisibleTo("SolbeTec.Tests")]
[assembly: InternalsVisibleTo("StudioHost")]
[assembly: InternalsVisibleTo("FendaRen.Example")]
[assembly: InternalsVisibleTo("FendaRen.Tests")]

// Stand-in of the Android API: the host program and the tests play the phone's part through its internals.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("ArtemisAway.Host")]
[assembly: InternalsVisibleTo("ArtemisAway.Tests")]

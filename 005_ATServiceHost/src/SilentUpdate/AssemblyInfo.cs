using System.Runtime.CompilerServices;

// The tests (tests/SilentUpdate) drive the internal update flow and its doubles.
[assembly: InternalsVisibleTo("Tests")]

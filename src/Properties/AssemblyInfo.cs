using System.Runtime.CompilerServices;

// The tests drive the game's own (internal) classes as the game joins them.
[assembly: InternalsVisibleTo("Game.Tests")]

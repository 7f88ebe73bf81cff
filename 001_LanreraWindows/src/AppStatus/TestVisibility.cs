using System.Runtime.CompilerServices;

// The repeat cap and the session rules are internal; the test project checks them directly.
[assembly: InternalsVisibleTo("Lanrera.Tests")]

// The tests project reaches the program's internal classes.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("PribeZa.Tests")]

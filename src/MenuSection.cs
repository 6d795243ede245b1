using System;
using System.Collections.Generic;

namespace PribeZa;

/// <summary>A titled group of menu entries, built on demand.</summary>
internal sealed record MenuSection(string Title, string? AccessKey, Func<IReadOnlyList<MenuAction>> Items);

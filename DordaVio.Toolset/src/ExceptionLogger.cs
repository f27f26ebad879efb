using System;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset;

/// <summary>
/// Obsolete - <see cref="Log"/> object in core should now be used
/// </summary>
public static class ExceptionLogger
{
    /// <summary>
    /// Forwards unchanged so older callers keep working until they move to Log.Add.
    /// </summary>
    [Obsolete("Log.Add should now be used directly")]
    public static void Add(string source, Exception ex) => Log.Add(source, ex);
}

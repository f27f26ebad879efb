using System;

namespace DordaVio.Toolset.ViewModels
{
    /// <summary>
    /// Marks a view that draws its own heading: the shell shows no title above it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NoAutoTitleAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a view that scrolls its own content: the shell puts no scroll viewer around it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class HandlesScrollingAttribute : Attribute
    {
    }
}

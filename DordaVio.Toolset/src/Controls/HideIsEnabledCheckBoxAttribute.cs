/*
 * Marker attribute with no data, allowed once per property.
 */
using System;

namespace DordaVio.Toolset.Controls
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class HideIsEnabledCheckBoxAttribute : Attribute
    { }
}

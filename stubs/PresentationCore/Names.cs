// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

using System.Reflection;

namespace System.Windows
{
	/// <summary>
	/// The named values of a class of them (FontStyles, FontWeights), by name, as WPF's converters read them.
	/// </summary>
	internal static class Names
	{
		public static object Find(Type names, object value)
		{
			PropertyInfo property = names.GetProperty(((string)value).Trim(), BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
			if (property == null)
			{
				throw new FormatException("'" + value + "' is not a known " + names.Name + " name.");
			}
			return property.GetValue(null);
		}
	}
}

// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): the schema of its XAML reader
// and writer.

using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Xaml;

namespace System.Windows.Markup
{
	/// <summary>
	/// A schema that knows the types XAML names by "clr-namespace:N;assembly=A", loading A as they are met. It gathers
	/// no XAML namespaces of the loaded assemblies (Mono's System.Xaml fails on WindowsBase's), and members hidden from
	/// serialization are not written (Mono's System.Xaml writes them, WPF's writer does not).
	/// </summary>
	internal sealed class ClrNamespaceSchemaContext : XamlSchemaContext
	{
		private const string s_clrNamespacePrefix = "clr-namespace:";
		private const string s_assemblySeparator = ";assembly=";

		/// <summary>
		/// Taken by the stand-in's reader and writer: Mono's System.Xaml keeps XAML's own types (x:String, ...) in one
		/// schema context that every reader and writer shares, and adds to its unguarded list of types as they are met,
		/// so two threads reading or writing XAML at once could fail ("Collection was modified"), where WPF's reader
		/// and writer serve several threads at once.
		/// </summary>
		internal static readonly object s_systemXamlLock = new object();

		private readonly Dictionary<Type, XamlType> m_types = new Dictionary<Type, XamlType>();

		public ClrNamespaceSchemaContext()
			: base(new Assembly[0])
		{
		}

		public override XamlType GetXamlType(Type type)
		{
			if (type == null || type.Assembly == typeof(object).Assembly)
				return base.GetXamlType(type);

			XamlType xamlType;
			if (!m_types.TryGetValue(type, out xamlType))
			{
				xamlType = new SerializedMembersXamlType(type, this);
				m_types.Add(type, xamlType);
			}
			return xamlType;
		}

		protected override XamlType GetXamlType(string xamlNamespace, string name, params XamlType[] typeArguments)
		{
			XamlType xamlType = base.GetXamlType(xamlNamespace, name, typeArguments);
			if (xamlType == null && (typeArguments == null || typeArguments.Length == 0) && xamlNamespace.StartsWith(s_clrNamespacePrefix, StringComparison.Ordinal))
			{
				string[] parts = xamlNamespace.Substring(s_clrNamespacePrefix.Length).Split(new[] { s_assemblySeparator }, StringSplitOptions.None);
				Type type = parts.Length == 2 ? Assembly.Load(parts[1]).GetType(parts[0] + "." + name) : null;
				if (type != null)
					xamlType = GetXamlType(type);
			}
			return xamlType;
		}

		private sealed class SerializedMembersXamlType : XamlType
		{
			public SerializedMembersXamlType(Type underlyingType, XamlSchemaContext schemaContext)
				: base(underlyingType, schemaContext)
			{
			}

			protected override IEnumerable<XamlMember> LookupAllMembers()
			{
				return base.LookupAllMembers().Where(member => member.SerializationVisibility != DesignerSerializationVisibility.Hidden);
			}
		}
	}
}

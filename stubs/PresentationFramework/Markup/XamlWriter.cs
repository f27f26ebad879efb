// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): XAML written with System.Xaml.

using System.Xaml;
using System.Xml;

namespace System.Windows.Markup
{
	/// <summary>
	/// Writes an object tree as XAML, as WPF's does, through System.Xaml with the stand-in's schema
	/// (<see cref="ClrNamespaceSchemaContext"/>).
	/// </summary>
	public class XamlWriter
	{
		public static void Save(object obj, XmlWriter xmlWriter)
		{
			lock (ClrNamespaceSchemaContext.s_systemXamlLock)
			using (var writer = new XamlXmlWriter(xmlWriter, new ClrNamespaceSchemaContext()))
			{
				XamlServices.Save(writer, obj);
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// The registry of the kinds of an element type (e.g. the kinds of math channel or of alarm): each kind is a factory
	/// registered under a type identifier, which is what setup files store to recreate an element of that kind.
	/// </summary>
	/// <typeparam name="TSetupElement">The element type the factories create.</typeparam>
	public abstract class SetupElementFactory<TSetupElement>
		where TSetupElement : SetupElement
	{
		private const int s_currentVersion = 1;
		private static readonly List<KeyValuePair<Guid, SetupElementFactory<TSetupElement>>> s_factories = new List<KeyValuePair<Guid, SetupElementFactory<TSetupElement>>>();

		/// <summary>Gets a value indicating whether this factory creates elements of the given type.</summary>
		protected abstract bool CanCreate(Type type);

		/// <summary>Creates a new element of this kind.</summary>
		protected abstract TSetupElement Create();

		/// <summary>Gets the name of this kind shown to users.</summary>
		protected abstract string Name { get; }

		/// <summary>Registers the library category of this kind (with its name and image).</summary>
		protected virtual void RegisterLibraryCategory()
		{
		}

		/// <summary>Gets a value indicating whether the element was created by this factory (when several factories create the same type).</summary>
		protected virtual bool IsElementFromFactory(TSetupElement element)
		{
			return true;
		}

		/// <summary>Registers a factory under a type identifier.</summary>
		protected static void Register(Guid type, SetupElementFactory<TSetupElement> factory)
		{
			if (type == Guid.Empty)
				throw new ArgumentNullException(nameof(type));
			if (factory == null)
				throw new ArgumentNullException(nameof(factory));
			lock (s_factories)
			{
				if (s_factories.Any(f => f.Key == type))
					throw new ArgumentException("A factory is already registered for this type.", nameof(type));
				s_factories.Add(new KeyValuePair<Guid, SetupElementFactory<TSetupElement>>(type, factory));
			}
		}

		/// <summary>Registers the library categories of all registered kinds.</summary>
		public static void RegisterLibraryCategories()
		{
			foreach (var factory in Snapshot())
				factory.Value.RegisterLibraryCategory();
		}

		/// <summary>Gets the type identifiers of the registered kinds.</summary>
		public static IEnumerable<Guid> ElementTypeIdentifiers => Snapshot().Select(f => f.Key).ToList();

		/// <summary>Gets the name of a registered kind.</summary>
		public static string GetElementName(Guid type)
		{
			return GetFactory(type).Name;
		}

		/// <summary>Creates a new element of a registered kind.</summary>
		public static TSetupElement Create(Guid type)
		{
			return GetFactory(type).Create();
		}

		/// <summary>Gets the type identifier of the kind of an element.</summary>
		public static Guid GetElementTypeIdentifier(TSetupElement element)
		{
			if (element == null)
				throw new ArgumentNullException(nameof(element));
			var type = element.GetType();
			foreach (var factory in Snapshot())
			{
				if (factory.Value.CanCreate(type) && factory.Value.IsElementFromFactory(element))
					return factory.Key;
			}
			throw new ArgumentOutOfRangeException(nameof(element), string.Format(CultureInfo.CurrentCulture, Properties.Resources.UnknownPersistedType, type.Name));
		}

		/// <summary>Writes an element with its kind, for <see cref="Import"/> (libraries, copy and paste).</summary>
		public static void Export(BinaryWriter writer, TSetupElement element)
		{
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));
			writer.Write(s_currentVersion);
			writer.Write(GetElementTypeIdentifier(element));
			element.Persist(writer);
		}

		/// <summary>Reads an element written by <see cref="Export"/>.</summary>
		public static TSetupElement Import(BinaryReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));
			if (reader.ReadInt32() > s_currentVersion)
				throw new PersistenceVersionTooNewException(Properties.Resources.PersistenceVersionTooNew);
			var element = Create(reader.ReadGuid());
			element.Load(reader);
			return element;
		}

		private static SetupElementFactory<TSetupElement> GetFactory(Guid type)
		{
			var factory = Snapshot().FirstOrDefault(f => f.Key == type).Value;
			if (factory == null)
				throw new ArgumentOutOfRangeException(nameof(type), string.Format(CultureInfo.CurrentCulture, Properties.Resources.UnknownPersistedType, type));
			return factory;
		}

		private static List<KeyValuePair<Guid, SetupElementFactory<TSetupElement>>> Snapshot()
		{
			lock (s_factories)
				return s_factories.ToList();
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// Names a resource of a setup: the key type tells the kind of resource (channel, constant, ...) and the name tells
	/// which one. Two keys are equal when they are of the same type and have the same name.
	/// </summary>
	public abstract class ResourceKey
	{
		private const int s_currentVersion = 1;
		private static readonly Dictionary<Type, string> s_typeDisplayNames = new Dictionary<Type, string>();
		private static readonly HashSet<Type> s_hiddenTypes = new HashSet<Type>();

		protected ResourceKey(string name)
		{
			Name = name ?? throw new ArgumentNullException(nameof(name));
		}

		/// <summary>Reads a key written by <see cref="Persist"/>.</summary>
		protected ResourceKey(BinaryReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));
			if (reader.ReadInt32() > s_currentVersion)
				throw new PersistenceVersionTooNewException(Properties.Resources.PersistenceToolsetVersionTooNew);
			Name = reader.ReadString();
		}

		/// <summary>Gets the name of the resource.</summary>
		public string Name { get; }

		/// <summary>Writes this key.</summary>
		public void Persist(BinaryWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));
			writer.Write(s_currentVersion);
			writer.Write(Name);
		}

		/// <summary>Registers the name shown to users for a key type.</summary>
		public static void RegisterTypeDisplayName(Type keyType, string displayName)
		{
			if (keyType == null)
				throw new ArgumentNullException(nameof(keyType));
			lock (s_typeDisplayNames)
				s_typeDisplayNames[keyType] = displayName;
		}

		/// <summary>Registers a key type whose resources are not listed to users.</summary>
		protected static void RegisterAsHidden(Type keyType)
		{
			if (keyType == null)
				throw new ArgumentNullException(nameof(keyType));
			lock (s_hiddenTypes)
				s_hiddenTypes.Add(keyType);
		}

		/// <summary>Gets the name shown to users for a key type.</summary>
		public static string GetTypeDisplayName(Type keyType)
		{
			if (keyType == null)
				throw new ArgumentNullException(nameof(keyType));
			// The key types register themselves in their static constructors.
			RuntimeHelpers.RunClassConstructor(keyType.TypeHandle);
			lock (s_typeDisplayNames)
				return s_typeDisplayNames.TryGetValue(keyType, out var name) ? name : Properties.Resources.UnknownResourceTypeDisplayName;
		}

		/// <summary>Gets a value indicating whether resources of a key type are hidden from users.</summary>
		public static bool GetIsHidden(Type keyType)
		{
			if (keyType == null)
				throw new ArgumentNullException(nameof(keyType));
			RuntimeHelpers.RunClassConstructor(keyType.TypeHandle);
			lock (s_hiddenTypes)
				return s_hiddenTypes.Contains(keyType);
		}

		/// <summary>Gets the namespace that URIs of resources of a key type start with.</summary>
		public static string GetUriNamespace(Type keyType)
		{
			if (keyType == null)
				throw new ArgumentNullException(nameof(keyType));
			return keyType.Name;
		}

		public override bool Equals(object obj)
		{
			return obj is ResourceKey other && other.GetType() == GetType() && string.Equals(other.Name, Name, StringComparison.Ordinal);
		}

		public override int GetHashCode()
		{
			return GetType().GetHashCode() ^ Name.GetHashCode();
		}

		public override string ToString()
		{
			return Name;
		}
	}

	/// <summary>
	/// Compares resource keys by type and name; null keys are equal to each other and sort first.
	/// </summary>
	/// <typeparam name="TKey">The key type.</typeparam>
	public sealed class ResourceKeyComparer<TKey> : IEqualityComparer<TKey>, IComparer<TKey>
		where TKey : ResourceKey
	{
		public static ResourceKeyComparer<TKey> Default { get; } = new ResourceKeyComparer<TKey>();

		private ResourceKeyComparer()
		{
		}

		public bool Equals(TKey x, TKey y)
		{
			return x == null ? y == null : x.Equals(y);
		}

		public int GetHashCode(TKey obj)
		{
			return obj == null ? 0 : obj.GetHashCode();
		}

		public int Compare(TKey x, TKey y)
		{
			if (x == null)
				return y == null ? 0 : -1;
			if (y == null)
				return 1;
			var result = string.CompareOrdinal(x.GetType().Name, y.GetType().Name);
			return result != 0 ? result : string.CompareOrdinal(x.Name, y.Name);
		}
	}
}

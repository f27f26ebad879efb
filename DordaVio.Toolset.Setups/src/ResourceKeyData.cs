/*
 * Reads, writes and compares resource-key values of a smart property. Write stores a presence flag
 * and then the key's own Persist output. Read checks the flag and, when it is set, builds the key
 * through a delegate emitted once per TData that calls TData's constructor taking a BinaryReader.
 * Equality uses ResourceKeyComparer instead of the default comparer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

namespace DordaVio.Toolset.Setups
{
  public class ResourceKeyData<TSetupElement, TData> : SmartPropertyData<TSetupElement, TData>, ISmartPropertyPersistence<TSetupElement, TData>
    where TSetupElement : SetupElement
    where TData : ResourceKey
  {
    public ResourceKeyData()
    {
    }

    public ResourceKeyData(Action<TSetupElement, TData> notify)
      : base(notify)
    {
      if (notify == null)
      {
        throw new ArgumentNullException(nameof(notify));
      }
    }

    public ResourceKeyData(Action<TSetupElement, TData> notify, ValueValidation<TData, TSetupElement> validation)
      : base(notify, validation)
    {
      if (notify == null)
      {
        throw new ArgumentNullException(nameof(notify));
      }
    }

    /// <summary>
    /// Mirrors Write: a false flag yields default(TData) and reads nothing more, while a true flag
    /// means the following bytes came from Persist and are consumed by TData's reader constructor.
    /// </summary>
    public TData Read(BinaryReader reader)
    {
      bool isResourceKeySet = reader.ReadBoolean();
      if (!isResourceKeySet)
      {
        return default(TData);
      }
      return s_read(reader);
    }

    void ISmartPropertyPersistence<TSetupElement, TData>.Read(SmartProperty<TData, TSetupElement> property, TSetupElement parent, BinaryReader reader)
    {
      // Hands the decoded key to the property through SetValue on the parent element.
      property.SetValue(parent, Read(reader));
    }

    void ISmartPropertyPersistence<TSetupElement, TData>.Write(BinaryWriter writer, TData data)
    {
      if (data != null)
      {
        writer.Write(true);
        data.Persist(writer);
      }
      else
      {
        writer.Write(false);
      }
    }

    /// <summary>
    /// The emitted IL loads the reader argument, calls newobj on the constructor and returns, which
    /// behaves like reader =&gt; new TData(reader). GetConstructor(Type[]) only finds public
    /// instance constructors, so TData needs a public constructor taking a BinaryReader.
    /// </summary>
    private static Func<BinaryReader, TData> CreateReader()
    {
      Type objectType = typeof(TData);
      Type[] parameters = { typeof(BinaryReader) };
      // The final true lets the dynamic method skip JIT visibility checks on the types and members
      // it uses.
      DynamicMethod dm = new DynamicMethod(objectType.Name + "Reader", objectType, parameters, true);
      ConstructorInfo ci = objectType.GetConstructor(parameters);

      ILGenerator il = dm.GetILGenerator();
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Newobj, ci);
      il.Emit(OpCodes.Ret);

      return dm.CreateDelegate(typeof(Func<BinaryReader, TData>)) as Func<BinaryReader, TData>;
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1818:DoNotUseEqualityCheckOnBoxedValueTypes", Justification = "The type is constrained to be a reference type, so boxing does not occur.")]
    protected override IEqualityComparer<TData> EqualityComparer
    {
      get
      {
        // Keys are compared with ResourceKeyComparer, so equality follows that comparer's rules
        // and not reference identity.
        return ResourceKeyComparer<TData>.Default;
      }
    }

    /// <summary>
    /// Static field of a generic class, so it is initialised once per closed TData and the IL is
    /// emitted at most once per key type.
    /// </summary>
    private static readonly Func<BinaryReader, TData> s_read = CreateReader();
  }
}

/*
 * Holds per-property metadata for a smart property on a setup element: an optional change
 * callback, an optional value validation, and hooks that apply element-wide operations (parent,
 * setup, usage, enabling, locking, error linking) to the property's value. Internal entry points
 * such as SetDataParent or LockData each call a protected virtual hook, and the default hooks
 * treat the value as a SetupElement; subclasses such as the collection variant override them.
 * Whether the value counts as a child element is decided once per closed type. Validation errors
 * are recorded against the SmartProperty last passed to SetConnectedProperty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups
{
  public class SmartPropertyData<TSetupElement, TData>
    where TSetupElement : SetupElement
  {
    public SmartPropertyData(Action<TSetupElement, TData> notify, ValueValidation<TData, TSetupElement> validation)
    {
      if (notify == null)
      {
        throw new ArgumentNullException(nameof(notify));
      }
      if (validation == null)
      {
        throw new ArgumentNullException(nameof(validation));
      }
      Notify = notify;
      m_validation = validation;
    }

    public SmartPropertyData(Action<TSetupElement, TData> notify)
    {
      if (notify == null)
      {
        throw new ArgumentNullException(nameof(notify));
      }
      Notify = notify;
    }

    public SmartPropertyData(ValueValidation<TData, TSetupElement> validation)
    {
      if (validation == null)
      {
        throw new ArgumentNullException(nameof(validation));
      }
      m_validation = validation;
    }

    public SmartPropertyData()
    {
    }

    /// <summary>
    /// Defaults to true.
    /// </summary>
    public bool ParticipateInUndo { get; set; } = true;

    public virtual bool HasChildSetupElement
    {
      get
      {
        return s_hasChildSetupElement;
      }
    }

    public virtual bool NeedToSetParent
    {
      get
      {
        // Uses the static flag directly rather than the virtual HasChildSetupElement, so
        // overriding one does not change the other.
        return s_hasChildSetupElement;
      }
    }

    internal Action<TSetupElement, TData> Notify { get; }

    internal ValueValidation<TData, TSetupElement> Validation { get; }

    internal void SetDataParent(TData data, SetupElement parent)
    {
      SetParent(data, parent);
    }

    protected virtual void SetParent(TData data, SetupElement parent)
    {
      // Unfortunately we have to cast here, to do the SetParent correctly when HasChildSetup is false. (We still have the same transaction issue with lists.)
      (data as SetupElement).Parent = parent;
    }

    internal void LinkDataErrors(TData data)
    {
      LinkErrors(data);
    }

    internal bool HasChildSetupElementWithProperty(string childPropertyName)
    {
      // The property name is only looked up on TData when the value is a child element; otherwise
      // the answer is false.
      bool result = false;
      if (HasChildSetupElement)
      {
        result = SetupElement.HasPropertyWithName(typeof(TData), childPropertyName);
      }
      return result;
    }

    protected virtual void LinkErrors(TData data)
    {
      (data as SetupElement).ErrorsChanged += data_ErrorsChanged;
    }

    internal void UnlinkDataErrors(TData data)
    {
      UnlinkErrors(data);
    }

    protected virtual void UnlinkErrors(TData data)
    {
      (data as SetupElement).ErrorsChanged -= data_ErrorsChanged;
    }

    /// <summary>
    /// Forwards a child's error changes to its parent, so the parent sees them as linked errors.
    /// </summary>
    private void data_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
    {
      ((SetupElement)sender).Parent.RaiseLinkedErrorsChanged();
    }

    internal void SetDataUsage(TData data, bool isInUse)
    {
      SetUsage(data, isInUse);
    }

    protected virtual void SetUsage(TData data, bool isInUse)
    {
      (data as SetupElement).InUse = isInUse;
    }

    internal void SetDataNotPersistedByParent(TData data)
    {
      SetNotPersistedByParent(data);
    }

    protected virtual void SetNotPersistedByParent(TData data)
    {
      (data as SetupElement).SetNotPersistedByParent();
    }

    internal void SetDataSetup(TData data, Setup setup)
    {
      SetSetup(data, setup);
    }

    protected virtual void SetSetup(TData data, Setup setup)
    {
      (data as SetupElement).Setup = setup;
    }

    internal void ValidateData(TSetupElement setupElement, TData data)
    {
      Validate(setupElement, data);
    }

    protected virtual void Validate(TSetupElement setupElement, TData data)
    {
      // Without a validation the property's own errors are neither cleared nor added.
      if (m_validation != null)
      {
        setupElement.ClearErrorsForProperty(m_smartProperty);
        setupElement.AddErrorsForProperty(m_smartProperty, m_validation.Validate(setupElement, data));
      }

      // After the property-level check, a non-null child element runs its own full validation.
      if (HasChildSetupElement && (data != null))
      {
        (data as SetupElement).Validate();
      }
    }

    internal void EnableData(TData data)
    {
      Enable(data);
    }

    protected virtual void Enable(TData data)
    {
      (data as SetupElement).InternalSetIsEnabled(true);
    }

    internal void DisableData(TData data)
    {
      Disable(data);
    }

    protected virtual void Disable(TData data)
    {
      (data as SetupElement).InternalSetIsEnabled(false);
    }

    internal void LockData(TData data)
    {
      Lock(data);
    }

    protected virtual void Lock(TData data)
    {
      (data as SetupElement).InternalLock();
    }

    /// <summary>
    /// Unlike the other operations this has no protected hook and is internal virtual instead, so
    /// subclasses outside the assembly cannot change unlocking.
    /// </summary>
    internal virtual void UnlockData(TData data)
    {
      (data as SetupElement).InternalUnlock();
    }

    public bool SupportsLocking
    {
      get
      {
        // Example: setting true on a property whose TData is int still reads false, because both
        // the flag and a SetupElement-derived TData are needed.
        return (m_supportsLocking && s_hasChildSetupElement);
      }
      set
      {
        m_supportsLocking = value;
      }
    }

    internal void SetConnectedProperty(SmartProperty smartProperty)
    {
      OnSetConnectedProperty(smartProperty);
    }

    /// <summary>
    /// Subclasses that override this must call base, because m_smartProperty is private and
    /// Validate uses it.
    /// </summary>
    protected virtual void OnSetConnectedProperty(SmartProperty smartProperty)
    {
      m_smartProperty = smartProperty;
    }

    internal SetupElement GetElementForData(TData data, string itemName)
    {
      return GetElement(data, itemName);
    }

    internal SetupElement GetElementForDataWithInternalUri(TData data, string itemName, string internalUriName)
    {
      return GetElementWithInternalUri(data, itemName, internalUriName);
    }

    protected virtual SetupElement GetElement(TData data, string itemName)
    {
      return (data as SetupElement);
    }

    protected virtual SetupElement GetElementWithInternalUri(TData data, string itemName, string internalUriName)
    {
      return (data as SetupElement);
    }

    internal string GetNameForData(TData data, SetupElement child)
    {
      return GetChildName(data, child);
    }

    protected virtual string GetChildName(TData data, SetupElement child)
    {
      // Null by default, meaning the value has no name for the child.
      return null;
    }

    internal bool IsSetupElementAChildOfData(TData data, SetupElement child)
    {
      return IsSetupElementAChild(data, child);
    }

    protected virtual bool IsSetupElementAChild(TData data, SetupElement child)
    {
      // By default the value itself is the only possible child, matched with Equals.
      return ((data is SetupElement) && (data.Equals(child)));
    }

    internal void SetPropertyName(string name)
    {
      OnPropertyNameChanged(name);
    }

    protected virtual void OnPropertyNameChanged(string name)
    {
    }

    /// <summary>
    /// Gives internal callers the comparer chosen by the virtual EqualityComparer property.
    /// </summary>
    internal IEqualityComparer<TData> GetDataEqualityComparer()
    {
      return EqualityComparer;
    }

    [SuppressMessage("Microsoft.Performance", "CA1818:DoNotUseEqualityCheckOnBoxedValueTypes", Justification = "This class is not used for heredity-based reference types.")]
    protected virtual IEqualityComparer<TData> EqualityComparer
    {
      get
      {
        // Uses EqualityComparer<TData>.Default unless a subclass overrides this.
        return EqualityComparer<TData>.Default;
      }
    }

    private readonly ValueValidation<TData, TSetupElement> m_validation;

    private SmartProperty m_smartProperty;
    private bool m_supportsLocking = true;

    /// <summary>
    /// IsSubclassOf is false when TData is exactly SetupElement, so such a property does not count
    /// as having a child element.
    /// </summary>
    private static readonly bool s_hasChildSetupElement = typeof(TData).IsSubclassOf(typeof(SetupElement));
  }
}

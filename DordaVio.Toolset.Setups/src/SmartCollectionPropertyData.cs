/*
 * Describes a smart property whose value is a SmartCollection of TData items. Per-value hooks from
 * SmartPropertyData are overridden so that enabling, locking, usage, setup and parent assignment
 * go to the collection itself, and validation runs a ListValidation over the whole collection.
 * Localized undo labels are rebuilt from the property name once it is known, with fixed "hidden
 * collection" labels used before that. The labels, the connected SmartProperty and the change
 * handlers are exposed through ISmartCollectionPropertyData so the collection can read them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DordaVio.Toolset.Setups
{
  public class SmartCollectionPropertyData<TSetupElement, TCollection, TData> : SmartPropertyData<TSetupElement, TCollection>,
    ISmartCollectionPropertyData<TSetupElement, TData>
    where TSetupElement : SetupElement
    where TCollection : SmartCollection<TData, TSetupElement>
  {
    public SmartCollectionPropertyData()
    {
      // No ListValidation is stored here, so HasChangeHandlers reports false.
      m_hasChangeHandlers = false;
    }

    public SmartCollectionPropertyData(ListValidation<TData, TSetupElement> validation)
    {
      if (validation == null)
      {
        throw new ArgumentNullException(nameof(validation));
      }
      m_validation = validation;
      // Only the add handler decides HasChangeHandlers; a validation object with just a remove
      // handler still reports false.
      m_hasChangeHandlers = (m_validation.AddChangeHandler != null);
    }

    protected sealed override void Enable(TCollection data)
    {
      data.InternalSetIsEnabled(true);
    }

    protected sealed override void Disable(TCollection data)
    {
      data.InternalSetIsEnabled(false);
    }

    protected sealed override void Lock(TCollection data)
    {
      data.Lock();
    }

    public sealed override bool HasChildSetupElement
    {
      get
      {
        // Based on the item type TData and not on TCollection: true when the items derive from
        // SetupElement.
        return s_hasChildSetupElement;
      }
    }

    public sealed override bool NeedToSetParent
    {
      get
      {
        // Always true, because SetParent also has to connect the collection to this data object.
        return true;
      }
    }

    protected sealed override void SetParent(TCollection data, SetupElement parent)
    {
      // CollectionData is set before the parent, so code reached through SetParent can already use
      // it; undo actions later read CollectionData.SmartProperty.
      data.CollectionData = this;
      data.SetParent(parent as TSetupElement);
    }

    /// <summary>
    /// Left empty so the base class does not cast the collection to a SetupElement and subscribe to
    /// ErrorsChanged; collection errors are reported through Validate.
    /// </summary>
    protected override void LinkErrors(TCollection data)
    {
    }

    protected override void UnlinkErrors(TCollection data)
    {
    }

    protected sealed override void SetUsage(TCollection data, bool isInUse)
    {
      data.SetUsage(isInUse);
    }

    protected sealed override void SetNotPersistedByParent(TCollection data)
    {
      data.SetNotPersistedByParent();
    }

    protected sealed override void SetSetup(TCollection data, Setup setup)
    {
      data.SetSetup(setup);
    }

    protected sealed override void Validate(TSetupElement setupElement, TCollection data)
    {
      // Old errors are cleared first, so a null collection leaves the property with no errors.
      setupElement.ClearErrorsForProperty(m_smartProperty);
      if (data != null)
      {
        // The collection runs the stored ListValidation and returns its results; a null result
        // adds nothing.
        IEnumerable<ValidationResult> validationResults = data.Validate(m_validation);
        if (validationResults != null)
        {
          setupElement.AddErrorsForProperty(m_smartProperty, validationResults);
        }
      }
    }

    protected sealed override void OnSetConnectedProperty(SmartProperty smartProperty)
    {
      base.OnSetConnectedProperty(smartProperty);
      // The base class keeps its copy in a private field, so this class stores its own for
      // Validate and the interface members.
      m_smartProperty = smartProperty;
      if (m_validation != null)
      {
        m_validation.SetConnectedProperty(smartProperty);
      }
    }

    protected sealed override SetupElement GetElement(TCollection data, string itemName)
    {
      // Passes an empty internal-URI name, whereas GetElementWithInternalUri requires a non-empty
      // one.
      return data.GetElementFromName(itemName, string.Empty);
    }

    protected sealed override SetupElement GetElementWithInternalUri(TCollection data, string itemName, string internalUriName)
    {
      if (string.IsNullOrEmpty(internalUriName))
      {
        // Thrown for an empty name as well as for null.
        throw new ArgumentNullException(nameof(internalUriName));
      }
      return data.GetElementFromName(itemName, internalUriName);
    }

    protected sealed override void OnPropertyNameChanged(string name)
    {
      base.OnPropertyNameChanged(name);
      // Runs through SetPropertyName; until then the five labels keep their hidden-collection
      // defaults. Each resource format receives the property name.
      m_clearUndoTokenName = string.Format(CultureInfo.CurrentCulture, Properties.Resources.CollectionClearUndoTokenLabelFormat, name);
      m_removeUndoTokenName = string.Format(CultureInfo.CurrentCulture, Properties.Resources.CollectionRemoveUndoTokenLabelFormat, name);
      m_insertUndoTokenName = string.Format(CultureInfo.CurrentCulture, Properties.Resources.CollectionInsertUndoTokenLabelFormat, name);
      m_replaceUndoTokenName = string.Format(CultureInfo.CurrentCulture, Properties.Resources.CollectionReplaceUndoTokenLabelFormat, name);
      m_swapUndoTokenName = string.Format(CultureInfo.CurrentCulture, Properties.Resources.CollectionSwapUndoTokenLabelFormat, name);
    }

    protected sealed override bool IsSetupElementAChild(TCollection data, SetupElement child)
    {
      // Decided by the collection, not by the base-class comparison of the value with the child.
      return data.IsSetupElementAChild(child);
    }

    string ISmartCollectionPropertyData<TSetupElement, TData>.ClearUndoTokenName
    {
      get
      {
        return m_clearUndoTokenName;
      }
    }

    string ISmartCollectionPropertyData<TSetupElement, TData>.RemoveUndoTokenName
    {
      get
      {
        return m_removeUndoTokenName;
      }
    }

    string ISmartCollectionPropertyData<TSetupElement, TData>.InsertUndoTokenName
    {
      get
      {
        return m_insertUndoTokenName;
      }
    }

    string ISmartCollectionPropertyData<TSetupElement, TData>.ReplaceUndoTokenName
    {
      get
      {
        return m_replaceUndoTokenName;
      }
    }

    string ISmartCollectionPropertyData<TSetupElement, TData>.SwapUndoTokenName
    {
      get
      {
        return m_swapUndoTokenName;
      }
    }

    SmartProperty ISmartCollectionPropertyData<TSetupElement, TData>.SmartProperty
    {
      get
      {
        return m_smartProperty;
      }
    }

    bool ISmartCollectionPropertyData<TSetupElement, TData>.HasChangeHandlers
    {
      get
      {
        return m_hasChangeHandlers;
      }
    }

    Action<TData, TSetupElement> ISmartCollectionPropertyData<TSetupElement, TData>.AddChangeHandler
    {
      get
      {
        // Read directly from the stored ListValidation.
        return m_validation.AddChangeHandler;
      }
    }

    Action<TData, TSetupElement> ISmartCollectionPropertyData<TSetupElement, TData>.RemoveChangeHandler
    {
      get
      {
        return m_validation.RemoveChangeHandler;
      }
    }

    private readonly ListValidation<TData, TSetupElement> m_validation;
    private readonly bool m_hasChangeHandlers;
    private SmartProperty m_smartProperty;

    /// <summary>
    /// Computed once per closed generic type; IsSubclassOf is false when TData is SetupElement
    /// itself.
    /// </summary>
    private static readonly bool s_hasChildSetupElement = typeof(TData).IsSubclassOf(typeof(SetupElement));

    private const string s_hiddenPropertyClearUndoTokenName = "Hidden collection cleared";
    private const string s_hiddenPropertyRemoveUndoTokenName = "Item removed from hidden collection";
    private const string s_hiddenPropertyInsertUndoTokenName = "Item inserted into hidden collection";
    private const string s_hiddenPropertyReplaceUndoTokenName = "Item in hidden collection replaced";
    private const string s_hiddenPropertySwapUndoTokenName = "Item in hidden collection swapped";

    /// <summary>
    /// Default labels used until OnPropertyNameChanged replaces them.
    /// </summary>
    private string m_clearUndoTokenName = s_hiddenPropertyClearUndoTokenName;
    private string m_removeUndoTokenName = s_hiddenPropertyRemoveUndoTokenName;
    private string m_insertUndoTokenName = s_hiddenPropertyInsertUndoTokenName;
    private string m_replaceUndoTokenName = s_hiddenPropertyReplaceUndoTokenName;
    private string m_swapUndoTokenName = s_hiddenPropertySwapUndoTokenName;
  }
}

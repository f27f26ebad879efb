 namespace DordaVio.Toolset.Setups {

  using System;
  using System.Collections.Generic;
  using System.Linq;

  /// <summary>
  /// Information about an error contained within a setup element that shoud be linked to a parent setup element.
  /// </summary>
  internal sealed class LinkedErrorInfo {
    internal LinkedErrorInfo(SmartProperty property, string childPropertyName) {
      // ChildPropertyName may be null; the single-argument LinkErrorsFrom uses null to mean the
      // whole property.
      this.Property = property ?? throw new ArgumentNullException("property");
      ChildPropertyName = childPropertyName;
    }

    internal SmartProperty Property { get; }
    internal string ChildPropertyName { get; }
  }

  /// <summary>
  /// Abstract base class for all smart properties.
  /// </summary>
  public abstract class SmartProperty {
    private readonly bool m_markAsHavingUnsavedChangesOnChange;
    private List<LinkedErrorInfo> m_linkedProperties;

    protected SmartProperty(bool markAsHavingUnsavedChangesOnChange, bool isHiddenProperty) {
      // -1 marks a property with no index yet; Index is used as a slot into the element's
      // per-property validation flags.
      this.Index = -1;
      this.m_markAsHavingUnsavedChangesOnChange = markAsHavingUnsavedChangesOnChange;
      this.IsHiddenProperty = isHiddenProperty;
    }

    protected internal string Name {
      get;
      set;
    }

    protected internal bool IsHiddenProperty {
      get;
    }

    protected internal abstract void SetUsage(SetupElement setupElement, bool isInUse);
    protected internal abstract void Lock(SetupElement setupElement);
    protected internal abstract void Unlock(SetupElement setupElement);
    protected internal abstract void SetSetup(SetupElement setupElement, Setup setup);
    protected internal abstract bool HasChildSetupElementWithProperty(string childPropertyName);

    public abstract void Enable(SetupElement setupElement);

    public abstract void Disable(SetupElement setupElement);

    internal void InternalSetDataNotPersistedByParent(SetupElement setupElement) {
      this.SetDataNotPersistedByParent(setupElement);
    }

    protected abstract void SetDataNotPersistedByParent(SetupElement setupElement);

    protected abstract void OnValidate(SetupElement setupElement);

    protected internal abstract bool IsOnDerivedType(Type derivedType);

    internal abstract bool IsChildSetupElement(SetupElement setupElement, SetupElement child);
    internal abstract SetupElement GetElement(SetupElement setupElement, string itemName);
    internal abstract SetupElement GetElementWithInternalUri(SetupElement setupElement, string itemName, string internalUriName);
    internal abstract string GetNameForElement(SetupElement setupElement, SetupElement child);
    internal abstract bool HasCorrectBaseClass(SetupElement child);

    internal abstract bool IsAbstract { get; }

    /// <summary>
    /// Declares this setup element to also manage the errors contained by the <paramref name="smartProperty"/>.
    /// </summary>
    /// <param name="smartProperty">The property to link to.</param>
    public void LinkErrorsFrom(SmartProperty smartProperty) {
      // A reference comparison is used so that an overloaded equality cannot hide a self-link.
      if ((object)smartProperty == (object)this) {
        throw new ArgumentException("Cannot link errors from an object to itself", "smartProperty");
      }

      if (this.m_linkedProperties == null) {
        this.m_linkedProperties = new List<LinkedErrorInfo>();
      }

      this.m_linkedProperties.Add(new LinkedErrorInfo(smartProperty, null));
      // The flag is set on the source property, not on this one, so the source knows its errors
      // are reported elsewhere as well.
      smartProperty.ErrorsAffectOtherProperties = true;
    }

    /// <summary>
    /// Declares this setup element to also manage the errors contained by the <paramref name="smartProperty"/>.
    /// </summary>
    /// <param name="smartProperty">The property to link to.</param>
    /// /// <param name="childPropertyName">The name of the property on any child setup element with which the errors should be associated. This allows a setup element to link errors from all of its children for any property in which that element is defined (e.g. <see cref="SetupElement.InternalUriName"/>).</param>
    public void LinkErrorsFrom(SmartProperty smartProperty, string childPropertyName) {
      if ((object)smartProperty == (object)this) {
        throw new ArgumentException("Cannot link errors from an object to itself", "smartProperty");
      }
      // The child name is required here, and whitespace counts as missing; use the single-argument
      // overload for a link without a child name.
      if (string.IsNullOrWhiteSpace(childPropertyName)) {
        throw new ArgumentNullException("childPropertyName");
      }
      // The link is rejected unless the linked property can hold child elements that carry the
      // named property.
      if (!smartProperty.HasChildSetupElementWithProperty(childPropertyName)) {
        throw new ArgumentException("The linked property does not contain a setup element", "smartProperty");
      }

      if (this.m_linkedProperties == null) {
        this.m_linkedProperties = new List<LinkedErrorInfo>();
      }

      this.m_linkedProperties.Add(new LinkedErrorInfo(smartProperty, childPropertyName));
      smartProperty.ErrorsAffectOtherProperties = true;
    }

    internal IEnumerable<LinkedErrorInfo> GetLinkedErrorProperties() {
      IEnumerable<LinkedErrorInfo> enumerable = this.m_linkedProperties;

      // This never gives null, so callers can enumerate without checking even when nothing is
      // linked.
      return enumerable ?? Enumerable.Empty<LinkedErrorInfo>();
    }

    protected bool ErrorsAffectOtherProperties {
      get;
      private set;
    }

    /// <summary>
    /// Records a change to this property and performs all of the required updates as a result (applies the action and adds it to the undo/redo stack).
    /// </summary>
    /// <param name="setupElement">The setup element object through which this smart property is being accessed.</param>
    /// <param name="action">The action to be recorded.</param>
    /// <param name="token">The undo token under which the action should be recorded.</param>
    protected void RecordChange(SetupElement setupElement, UndoRedoAction action, UndoRedoToken token) {
      // The undo action is recorded before validation and unsaved-change marking.
      setupElement.AddUndoActionInternal(action, token);
      this.MarkNeedsValidationAndUnsavedChanges(setupElement);
    }

    /// <summary>
    /// Marks this property as needing validation and also marks the setup element as having unsaved changes.
    /// </summary>
    /// <param name="setupElement">The setup element to which the property belongs.</param>
    internal void MarkNeedsValidationAndUnsavedChanges(SetupElement setupElement) {
      this.Revalidate(setupElement);
      if (this.m_markAsHavingUnsavedChangesOnChange) {
        setupElement.MarkAsHavingUnsavedChanges();
      }
    }

    /// <summary>
    /// Flags this property as needing to be revalidated the next time the setup is validated (if the element is in use by the setup).
    /// </summary>
    /// <param name="setupElement">The setup element that should record the need for re-validation.</param>
    /// <remarks>
    /// <para>
    /// If the element is not in use by the setup, this code will not cause the property to be revalidated as it is not useful to have the element revalidated in this state, when it would just send the element back into the state where
    /// it needs to be revalidated once it becomes in use again. If any class overriding this function wants to validate elements when they are not in use, they need
    /// to override this behavior.
    /// </para>
    /// </remarks>
    public void Revalidate(SetupElement setupElement) {
      // The element is always flagged for validation, but the setup is asked to revalidate only
      // when the element is in use. An unused element keeps the flag until it is used again.
      setupElement.UpdateWhetherPropertyNeedsValidation(this.Index, true);
      if (setupElement.InUse) {
        setupElement.Setup.Revalidate(setupElement);
      }
    }

    /// <summary>
    /// Gets or sets the index of the Smart Property with respect to the setup element that holds it within its class hierarchy.
    /// </summary>
    internal int Index {
      get;
      set;
    }

    /// <summary>
    /// Validates the specified property.
    /// </summary>
    /// <param name="setupElement">The setup element that the property is to be validated in.</param>
    internal void Validate(SetupElement setupElement) {
      this.OnValidate(setupElement);
      // The flag is cleared only after OnValidate returns, so an exception leaves the property
      // still flagged.
      setupElement.UpdateWhetherPropertyNeedsValidation(this.Index, false);
    }

    /// <summary>
    /// Indicates whether the property needs validation (or has already been validated by a different thread).
    /// </summary>
    /// <param name="setupElement">The setup element that the property is to be validated in.</param>
    /// <returns>Returns true if the property hasn't been validated (default behavior); false otherwise.</returns>
    internal bool ShouldValidate(SetupElement setupElement) {
      // Hidden properties skip the per-element flag and always validate.
      return this.IsHiddenProperty || setupElement.GetPropertyNeedsValidation(this.Index);
    }

    internal static char GetSeparator() {
      return '=';
    }
  }
}

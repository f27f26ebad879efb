using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using DordaVio.Toolset.Setups.Interfaces;
using DordaVio.Toolset.Setups.Properties;
using DordaVio.Toolset.Setups.ViewModels;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// Defines the base class for all setup elements
	/// </summary>
	public abstract partial class SetupElement : ISetupElement, IIsEnabled, IDataErrorInfo, IInUse, INotifyDataErrorInfo,
		INotifyPropertyChanged, System.ComponentModel.INotifyDataErrorInfo
	{
		private static readonly Type s_setupElementType = typeof(SetupElement);
		private static readonly PropertyInformation s_emptyProperties = new PropertyInformation();
		private static readonly Dictionary<Type, PropertyInformation> s_properties = new Dictionary<Type, PropertyInformation>();
		private static readonly Dictionary<Type, PropertyInformation> s_accumulatedProperties = new Dictionary<Type, PropertyInformation>();
		/// <summary>
		/// These arguments are reused for every IsEnabled and HasErrors notification.
		/// </summary>
		private static readonly PropertyChangedEventArgs s_isEnabledPropertyChangedEventArgs = new PropertyChangedEventArgs(nameof(IsEnabled));
		private static readonly PropertyChangedEventArgs s_hasErrorsEventArgs = new PropertyChangedEventArgs(nameof(HasErrors));

		private readonly List<ValidationResult>[] m_propertyErrors;
		private readonly BitArray m_needsValidation;
		private readonly BitArray m_isNotPersisted;
		private readonly object[] m_rawValues;
		private Stack<UndoRedoAction> m_undo;
		private Stack<UndoRedoAction> m_redo;
		private Queue<UndoRedoAction> m_pendingActions;
		private Setup m_setup;
		private bool m_inUse;
		private SetupElement m_parent;
		private readonly List<ValidationResult> m_errors = new List<ValidationResult>();
		private bool m_isPersistedByParent = true;
		private bool m_isEnabled = true;
		/// <summary>
		/// Starts true so the first Validate call always runs OnValidate.
		/// </summary>
		private bool m_isValidationPending = true;
		private bool m_hasUnsavedChanges;
		private bool m_usageSetAtLeastOnce;
		private bool m_hasBeenInitialized;
		private bool m_initializationComplete;

		/// <summary>
		/// Initializes a new instance of the <see cref="SetupElement"/> class.
		/// </summary>
		protected SetupElement()
		{
			// Storage is sized from the accumulated list, so a property's Index addresses
			// m_rawValues, m_propertyErrors and both bit arrays.
			var info = GetProperties();
			var count = info.Count;
			this.m_rawValues = new object[count];
			this.m_propertyErrors = new List<ValidationResult>[count];
			// Every property starts out flagged for validation, except properties with no name,
			// which the loop below clears.
			this.m_needsValidation = new BitArray(count, true);
			this.m_isNotPersisted = new BitArray(count);

			foreach (var item in info.Properties)
			{
				if (string.IsNullOrEmpty(item.Name))
					this.m_needsValidation[item.Index] = false;
			}
		}

		/// <summary>
		/// Deserializes the additional data for this instance from the given reader.
		/// </summary>
		/// <param name="reader">The reader.</param>
		/// <exception cref="ArgumentNullException"><paramref name="reader"/> is <see langword="null"/>.</exception>
		protected virtual void Deserialize(BinaryReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));
		}

		/// <summary>
		/// Serializes the additional data for this instance to the given writer.
		/// </summary>
		/// <param name="writer">The writer.</param>
		/// <exception cref="ArgumentNullException"><paramref name="writer"/> is <see langword="null"/>.</exception>
		protected virtual void Serialize(BinaryWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));

			this.HasUnsavedChanges = false;
		}

		/// <summary>
		/// Before the data is read, an in-use element persisted by its parent is marked dirty, and
		/// so are its ancestors through MarkAsHavingUnsavedChanges. Any other element is marked
		/// clean.
		/// </summary>
		internal void Load(BinaryReader reader)
		{
			if (this.m_isPersistedByParent && this.InUse)
				this.MarkAsHavingUnsavedChanges();
			else
				this.HasUnsavedChanges = false;

			this.Deserialize(reader);
		}

		/// <summary>
		/// The base Serialize clears HasUnsavedChanges. If serialization throws, the flag is
		/// restored so a failed save is not mistaken for a successful one; an element that was
		/// already clean stays clean.
		/// </summary>
		internal void Persist(BinaryWriter writer)
		{
			var complete = false;
			var hadUnsavedChanges = this.HasUnsavedChanges;
			try
			{
				this.Serialize(writer);
				complete = true;
			}
			finally
			{
				if (!complete)
				{
					if (hadUnsavedChanges)
						this.HasUnsavedChanges = true;
				}
			}
		}
		
		/// <summary>
		/// Gets the persistence version too new error message.
		/// </summary>
		/// <value>The error message.</value>
		protected static string PersistenceVersionTooNew =>
			DordaVio.Toolset.Setups.Properties.Resources.PersistenceVersionTooNew;

		// Subclasses should not override GetHashCode() because they should not override Equals().
		/// <summary>
		/// Gets the hash code for this object.
		/// </summary>
		public sealed override int GetHashCode()
		{
			return base.GetHashCode();
		}

		/// <summary>
		/// Creates a <see cref="SmartProperty"/> for a publicly visible property on a <see cref="SetupElement"/>.
		/// </summary>
		/// <typeparam name="TData">The declared type of the property.</typeparam>
		/// <typeparam name="TSetupElement">The derived <see cref="SetupElement"/> type the publicly visible property resides on.</typeparam>
		/// <param name="expression">The getter expression for the publicly visible property.</param>
		/// <param name="data">The <see cref="SmartPropertyData{TSetupElement, TData}"/> for the property.</param>
		/// <returns>The <see cref="SmartProperty{TData, TSetupElement}"/> for the created property.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="expression"/> is <see langword="null"/>.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="data"/> is <see langword="null"/>.</exception>
		protected static SmartProperty<TData, TSetupElement> CreateProperty<TData, TSetupElement>(
			Expression<Func<TSetupElement, TData>> expression, SmartPropertyData<TSetupElement, TData> data)
			where TSetupElement : SetupElement
		{
			if (expression == null)
				throw new ArgumentNullException(nameof(expression));
			if (data == null)
				throw new ArgumentNullException(nameof(data));

			// Properties are listed under TSetupElement in call order, and that order fixes their
			// indices. Call this during that type's static initialization, before any instance
			// exists, because the accumulated list is built and cached on first use.
			var info = GetProperties(typeof(TSetupElement));
			var result = new SmartProperty<TData, TSetupElement>(expression, data);
			info.Add(result);
			return result;
		}

		/// <summary>
		/// Creates a <see cref="SmartProperty"/> for a private property or method on a <see cref="SetupElement"/>.
		/// </summary>
		/// <typeparam name="TData">The declared type of the property.</typeparam>
		/// <typeparam name="TSetupElement">The derived <see cref="SetupElement"/> type the private property resides on.</typeparam>
		/// <param name="data">The <see cref="SmartPropertyData{TSetupElement, TData}"/> for the property.</param>
		/// <returns>The <see cref="SmartProperty{TData, TSetupElement}"/> for the created property.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="data"/> is <see langword="null"/>.</exception>
		protected static SmartProperty<TData, TSetupElement> CreateHiddenProperty<TData, TSetupElement>(
			SmartPropertyData<TSetupElement, TData> data)
			where TSetupElement : SetupElement
		{
			if (data == null)
				throw new ArgumentNullException(nameof(data));

			var info = GetProperties(typeof(TSetupElement));
			var result = new SmartProperty<TData, TSetupElement>(data);
			info.Add(result);
			return result;
		}

		private static PropertyInformation GetProperties(Type type)
		{
			if (!s_properties.TryGetValue(type, out var info))
			{
				info = new PropertyInformation();
				s_properties.Add(type, info);
			}
			return info;
		}

		private PropertyInformation GetProperties()
		{
			return GetAccumulatedProperties(this.GetType(), out var _);
		}

		internal static bool HasPropertyWithName(Type type, string childPropertyName)
		{
			// Includes inherited properties and may run the type's static constructor.
			return GetAccumulatedProperties(type, out var _).Properties.Any(item => item.Name == childPropertyName);
		}

		/// <summary>
		/// Builds and caches the full property list of a type, once per type, including
		/// intermediate types: base-type properties first, then those registered on this type. Each
		/// SmartProperty of this type gets its Index here, continuing from the base count. For
		/// example, a base with 3 properties and a derived type adding 2 gives the derived ones
		/// indices 3 and 4 and a count of 5. The list order therefore matches Index, which
		/// GetErrors relies on when it uses ElementAt(index).
		/// </summary>
		private static PropertyInformation GetAccumulatedProperties(Type type, out int count)
		{
			if (s_accumulatedProperties.TryGetValue(type, out var result))
				count = result.Count;
			else
			{
				var baseType = type.BaseType;
				if (!s_properties.TryGetValue(type, out var thisInfo))
				{
					// Running the static constructor makes the type's CreateProperty calls happen
					// before the lookup is retried. A type that registers nothing shares the empty
					// list.
					RuntimeHelpers.RunClassConstructor(type.TypeHandle);
					if (!s_properties.TryGetValue(type, out thisInfo))
						thisInfo = s_emptyProperties;
				}
				// Direct subclasses of SetupElement start numbering at 0 and use their own
				// registration list as it is, without a copy.
				if (baseType == s_setupElementType)
				{
					result = thisInfo;
					count = 0;
				}
				else
				{
					// The base type is resolved and cached recursively. Its list is copied, so
					// merging this type's properties leaves the base list unchanged.
					result = new PropertyInformation(GetAccumulatedProperties(baseType, out count));
					result.Merge(thisInfo);
				}

				foreach (var item in thisInfo.Properties)
				{
					item.Index = count;
					count++;
				}
				s_accumulatedProperties.Add(type, result);
			}
			return result;
		}

		/// <summary>
		/// Gets a value indicating whether this setup element is locked because it child of another setup element.
		/// </summary>
		/// <value><see langword="true"/> if this setup element is locked; otherwise, <see langword="false"/>.</value>
		public bool LockedByParent
		{
			get;
			private set;
		}

		/// <summary>
		/// Locks the setup element.
		/// </summary>
		/// <exception cref="NotSupportedException">The setup element has already been assigned to a parent.</exception>
		public void Lock()
		{
			// Allowed until initialization completes, including inside OnPreviewInitialized and
			// OnInitialized. InternalLock skips this check.
			if (this.m_initializationComplete)
				throw new NotSupportedException("Setup Elements must be locked before they are assigned to a parent");

			this.InternalLock();
		}

		internal void InternalLock()
		{
			// Locking is idempotent: each property is locked once per transition.
			if (!this.LockedByParent)
			{
				this.LockedByParent = true;

				var info = this.GetProperties();
				foreach (var item in info.Properties)
					item.Lock(this);
			}
		}

		internal void InternalUnlock()
		{
			if (this.LockedByParent)
			{
				this.LockedByParent = false;

				var info = this.GetProperties();
				foreach (var item in info.Properties)
					item.Unlock(this);
			}
		}

		internal object GetRawValue(int index)
		{
			return this.m_rawValues[index];
		}

		internal void SetRawValue(int index, object value)
		{
			this.m_rawValues[index] = value;
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="SetupElement"/> is enabled.
		/// </summary>
		/// <value><see langword="true"/> if this instance is enabled; otherwise, <see langword="false"/>.</value>
		public bool IsEnabled
		{
			get => this.m_isEnabled;
			// Each property is enabled or disabled and flagged for validation. The setup is asked
			// to revalidate only once the element has been initialized, because Setup is assigned
			// then. IsEnabledChanged is raised last.
			protected set
			{
				if (this.m_isEnabled != value)
				{
					this.m_isEnabled = value;

					var info = this.GetProperties();
					foreach (var item in info.Properties)
					{
						if (value)
							item.Enable(this);
						else
							item.Disable(this);

						this.UpdateWhetherPropertyNeedsValidation(item.Index, true);
					}

					if (this.HasBeenInitialized)
						this.Setup.Revalidate(this);

					this.OnIsEnabledChanged(EventArgs.Empty);
				}
			}
		}

		internal void InternalSetIsEnabled(bool isEnabled)
		{
			// Enabling is gated by CanEnable; disabling always succeeds.
			this.IsEnabled = isEnabled ? this.CanEnable : false;
		}

		/// <summary>
		/// Occurs when the <see cref="P:DordaVio.Toolset.Setups.SetupElement.IsEnabled" /> property has changed.
		/// </summary>
		public event EventHandler IsEnabledChanged;

		/// <summary>
		/// Raises the <see cref="IsEnabledChanged" /> event.
		/// </summary>
		/// <param name="e">The event data.</param>
		protected virtual void OnIsEnabledChanged(EventArgs e)
		{
			this.IsEnabledChanged?.Invoke(this, e);
			OnPropertyChanged(s_isEnabledPropertyChangedEventArgs);
		}

		/// <summary>
		/// Gets a value whether this instance can be enabled.
		/// Disabled elements cannot be enabled, though they can be disabled.
		/// </summary>
		protected virtual bool CanEnable
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Applies the top undo action with true, moves it to the redo stack and queues it, so its
		/// change events are raised later by RaisePendingEvents. The undo stack must hold an entry,
		/// because Stack.Pop throws InvalidOperationException when empty.
		/// </summary>
		internal void Undo()
		{
			var item = this.m_undo.Pop();
			item.ApplyChange(this, true);
			this.AddRedoAction(item);
			this.PendAction(item);
		}

		/// <summary>
		/// Mirror of Undo, applying with false; the redo stack must hold an entry.
		/// </summary>
		internal void Redo()
		{
			var item = this.m_redo.Pop();
			item.ApplyChange(this, false);
			this.AddUndoAction(item);
			this.PendAction(item);
		}

		internal void ClearRedo()
		{
			if (this.m_redo != null)
				this.m_redo.Clear();
		}

		/// <summary>
		/// Clearing the undo history also discards the redo history.
		/// </summary>
		internal void ClearUndo()
		{
			if (this.m_undo != null)
				this.m_undo.Clear();

			this.ClearRedo();
		}

		/// <summary>
		/// Raises the events of one queued action per call, oldest first, so each Undo or Redo is
		/// matched by one call here.
		/// </summary>
		internal void RaisePendingEvents()
		{
			var item = this.m_pendingActions.Dequeue();
			item.RaiseChangeEvents(this);
		}

		/// <summary>
		/// Adds the undo.
		/// </summary>
		/// <param name="item">The item to add to the undo stack.</param>
		/// <param name="token">The undo token to identify the item.</param>
		/// <exception cref="ArgumentNullException"><paramref name="item"/> is <see langword="null"/>.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="token"/> is <see langword="null"/>.</exception>
		protected void AddUndoAction(UndoRedoAction item, UndoRedoToken token)
		{
			if (item == null)
				throw new ArgumentNullException(nameof(item));
			if (token == null)
				throw new ArgumentNullException(nameof(token));

			this.AddUndoActionInternal(item, token);
		}

		internal void AddUndoActionInternal(UndoRedoAction item, UndoRedoToken token)
		{
			// The token records this element before the action is pushed.
			token.Add(this);
			this.AddUndoAction(item);
		}

		private void AddUndoAction(UndoRedoAction item)
		{
			if (this.m_undo == null)
				this.m_undo = new Stack<UndoRedoAction>();
			this.m_undo.Push(item);
		}

		private void AddRedoAction(UndoRedoAction item)
		{
			if (this.m_redo == null)
				this.m_redo = new Stack<UndoRedoAction>();
			this.m_redo.Push(item);
		}

		private void PendAction(UndoRedoAction item)
		{
			if (this.m_pendingActions == null)
				this.m_pendingActions = new Queue<UndoRedoAction>();
			this.m_pendingActions.Enqueue(item);
		}

		/// <summary>
		/// Null when the element is not yet part of a setup.
		/// </summary>
		internal protected UndoRedoToken GetUndoToken(string label)
		{
			UndoRedoToken result = null;
			var setup = this.Setup;
			if (setup != null)
				result = setup.GetUndoToken(label);
			return result;
		}

		/// <summary>
		/// Resolves a URI relative to another element.
		/// </summary>
		/// <param name="element">The element to start resolving the URI from.</param>
		/// <param name="uriFragment">The URI to resolve.</param>
		/// <returns>The resolved element.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="element"/> is <see langword="null"/>.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="uriFragment"/> is <see langword="null"/> or the empty string.</exception>
		protected static SetupElement ResolveChildUri(SetupElement element, string uriFragment)
		{
			if (element == null)
				throw new ArgumentNullException(nameof(element));
			if (string.IsNullOrEmpty(uriFragment))
				throw new ArgumentNullException(nameof(uriFragment));

			return element.ResolveUri(uriFragment);
		}

		/// <summary>
		/// The fragment is expected to start with InstanceSeparator or ChildInstanceSeparator, and
		/// that prefix is stripped. The first segment is looked up on this element and the rest is
		/// resolved on the element found. Both separators default to ";", so ";Motor;Axis" looks up
		/// "Motor" here and then resolves ";Axis" on that element.
		/// </summary>
		private SetupElement ResolveUri(string uri)
		{
			string newUri = null;
			if (uri.StartsWith(this.InstanceSeparator, StringComparison.Ordinal))
				newUri = uri.Substring(this.InstanceSeparator.Length);
			else if (uri.StartsWith(this.ChildInstanceSeparator, StringComparison.Ordinal))
				newUri = uri.Substring(this.ChildInstanceSeparator.Length);

			var index = newUri.IndexOf(this.InstanceSeparator, StringComparison.Ordinal);
			// An instance separator at position 0, or none at all, hands the split to the child
			// separator.
			if (index <= 0)
				index = newUri.IndexOf(this.ChildInstanceSeparator, StringComparison.Ordinal);

			var leading = index > 0 ? newUri.Substring(0, index) : newUri;
			var trailing = index > 0 ? newUri.Substring(index) : null;

			// GetChildElementFromUriName returns this element when no property matches, so an
			// unknown segment leaves the rest to be resolved from here.
			SetupElement element = this.GetChildElementFromUriName(leading);
			if (index <= 0)
				return element;
			return ResolveChildUri(element, trailing);
		}

		/// <summary>
		/// Gets the separator between top-level setup element instances.
		/// </summary>
		/// <value>The separator.</value>
		public static string Separator => ";";

		/// <summary>
		/// Gets the separator between setup element instances within another setup element instance.
		/// </summary>
		/// <value>The separator.</value>
		public static string InternalSeparator => "!";

		/// <summary>
		/// Gets the separator between setup element instances.
		/// </summary>
		/// <value>The separator.</value>
		public virtual string InstanceSeparator => Separator;

		/// <summary>
		/// Gets the separator between setup element instances and private setup elements.
		/// </summary>
		/// <value>The separator.</value>
		public virtual string ChildInstanceSeparator => Separator;

		/// <summary>
		/// Gets the internal separator between setup element instances.
		/// </summary>
		/// <value>The internal separator.</value>
		public virtual string InternalUriSeparator => InternalSeparator;

		/// <summary>
		/// Gets the URI of this setup element instance.
		/// </summary>
		/// <value>The URI.</value>
		public virtual string Uri
		{
			// Builds on the parent's name for this child, so this base implementation needs a
			// non-null Parent. For example, a parent URI "P", a plain property "Motor" and an
			// internal name "Axis" give "P;Motor!Axis" with the default separators.
			get
			{
				string uri = null;

				if (!string.IsNullOrEmpty(this.InternalUriName))
					uri = this.Parent.GetUriNameForChild(this) + this.InternalUriSeparator + this.InternalUriName;
				else
					uri = this.Parent.GetUriNameForChild(this);

				return uri;
			}
		}

		/// <summary>
		/// Gets the internal URI name of this setup element instance.
		/// </summary>
		/// <value>The internal URI name.</value>
		protected virtual string InternalUriName => string.Empty;

		/// <summary>
		/// Walks up the ancestors through this.Uri. Only the first named property that holds the
		/// child contributes. A per-element name is added after the property separator; without
		/// one, an abstract property adds the child's type name in parentheses. If no property
		/// holds the child, the parent's URI is returned unchanged.
		/// </summary>
		internal string GetUriNameForChild(SetupElement child)
		{
			var result = new StringBuilder(this.Uri);
			var info = this.GetProperties();
			foreach (var item in info.Properties)
			{
				if (!string.IsNullOrEmpty(item.Name) && item.IsChildSetupElement(this, child))
				{
					result.Append(this.InstanceSeparator);
					result.Append(item.Name);
					var childName = item.GetNameForElement(this, child);
					if (childName != null)
					{
						result.Append(SmartProperty.GetSeparator());
						result.Append(childName);
						break;
					}

					if (item.IsAbstract)
						result.Append(FormattableString.Invariant($"({child.GetInternalUriTypeName()})"));
					break;
				}
			}
			return result.ToString();
		}

		/// <summary>
		/// Gets the child element from URI.
		/// </summary>
		/// <param name="name">The URI of the child element.</param>
		/// <returns>The <see cref="SetupElement"/> from the given URI, or this instance if one does not exist.</returns>
		protected SetupElement GetChildElementFromUriName(string name)
		{
			// The name splits into a property name, an element name, and an internal name after
			// InternalUriSeparator. The name must not be empty, since its last character is read
			// below.
			SetupElement element = this;
			var index = name.IndexOf(SmartProperty.GetSeparator());
			var leading = index < 0 ? name : name.Substring(0, index);
			var trailing = index < 0 ? null : name.Substring(index + 1);
			var internalIndex = -1;
			if (trailing != null)
				internalIndex = trailing.IndexOf(this.InternalUriSeparator, StringComparison.Ordinal);
			string internalName = null;
			if (internalIndex != -1)
			{
				internalName = trailing.Substring(internalIndex + 1);
				trailing = trailing.Substring(0, internalIndex);
			}

			string typeName = null;
			string leadingWithoutType = null;
			// A trailing type in parentheses is split off. For "Drive(Servo)", typeIndex is 5 and
			// the length is 12, so typeName is the 12 - 5 - 2 = 5 characters "Servo" and
			// leadingWithoutType is "Drive".
			if (leading[leading.Length - 1] == ')')
			{
				var typeIndex = leading.IndexOf('(');
				typeName = leading.Substring(typeIndex + 1, leading.Length - typeIndex - 2);
				leadingWithoutType = leading.Substring(0, typeIndex);
			}

			foreach (var item in this.GetProperties().Properties)
			{
				if (!string.IsNullOrEmpty(item.Name))
				{
					var itemName = item.Name;
					// An exact property-name match wins and ends the search; a null element falls
					// back to this.
					if (itemName == leading)
					{
						if (internalName != null)
							element = item.GetElementWithInternalUri(this, trailing, internalName);
						else
							element = item.GetElement(this, trailing);

						if (element == null)
							element = this;
						break;
					}

					// Handle case where abstract type is in the URI for convenience, allowing setup URIs to be readable by humans.
					if (leadingWithoutType != null && itemName == leadingWithoutType)
					{
						if (internalName != null)
							element = item.GetElementWithInternalUri(this, trailing, internalName);
						else
							element = item.GetElement(this, trailing);
						if (element == null)
							element = this;

						// A typed match only counts for an abstract property whose element has the
						// right base class and the same type name. Any mismatch returns this
						// element.
						if (item.IsAbstract && item.HasCorrectBaseClass(element))
						{
							if (element.GetInternalUriTypeName() != typeName)
								element = this;
							break;
						}
						else
						{
							element = this;
							break;
						}
					}
				}
			}

			return element;
		}

		internal string GetInternalUriTypeName()
		{
			return this.GetUriTypeName();
		}

		/// <summary>
		/// Gets the name of the type of this element used in URIs, where a property can hold elements of several types.
		/// </summary>
		/// <returns>The name of the type.</returns>
		protected virtual string GetUriTypeName()
		{
			return this.GetType().Name;
		}

		internal string GetInternalUriName()
		{
			return this.InternalUriName;
		}

		/// <summary>
		/// Gets a value indicating whether this setup element has been initialized.
		/// </summary>
		/// <value><see langword="true"/> if this setup element has been initialized; otherwise, <see langword="false"/>.</value>
		/// <remarks>Setup elements become initialized after a call to <see cref="OnInitialized"/>.</remarks>
		protected bool HasBeenInitialized => this.m_hasBeenInitialized;

		/// <summary>
		/// Called when this setup element is initialized.
		/// This method is called just after the <see cref="OnPreviewInitialized"/> method is called.
		/// </summary>
		protected virtual void OnInitialized()
		{
		}

		/// <summary>
		/// Called when this setup element is initialized.
		/// This method is called just before the <see cref="OnInitialized"/> method is called.
		/// </summary>
		protected virtual void OnPreviewInitialized()
		{
		}

		/// <summary>
		/// Gets the parent of this setup element instance. Top-level setup element instances will have a <see langword="null" /> parent.
		/// </summary>
		/// <value>The parent.</value>
		public SetupElement Parent
		{
			get
			{
				return this.m_parent;
			}
			// Only one attach and one detach are allowed. The first non-null value is stored and
			// null detaches; assigning a different non-null parent while attached throws.
			// Assigning the current value does nothing.
			internal set
			{
				if (!object.ReferenceEquals(this.m_parent, value))
				{
					SetupElement oldParent;
					if (this.m_parent == null)
					{
						this.m_parent = value;
						// On attach the new parent receives this element's unsaved state, and on
						// detach the old parent does.
						oldParent = value;
					}
					else
					{
						if (value != null)
							throw new ArgumentException("SetupElements cannot be re-parented");

						oldParent = this.m_parent;
						this.m_parent = null;
					}
					if (this.m_isPersistedByParent && this.HasUnsavedChanges)
						oldParent.MarkAsHavingUnsavedChanges();
				}
			}
		}

		/// <summary>
		/// Gets all the ancestors of this setup element instance.
		/// </summary>
		/// <param name="includeSelf">Whether to include this setup element instance in the result.</param>
		/// <returns>The enumeration of ancestors.</returns>
		public IEnumerable<SetupElement> GetAncestors(bool includeSelf)
		{
			var parent = includeSelf ? this : this.Parent;
			while (parent != null)
			{
				yield return parent;
				parent = parent.Parent;
			}
		}

		/// <summary>
		/// Gets the first ancestor of this setup element instance of the given type.
		/// </summary>
		/// <typeparam name="T">The type of the ancestor.</typeparam>
		/// <param name="includeSelf">Whether to include this setup element instance if it is of the appropriate type.</param>
		/// <returns>The ancestor if one exists; otherwise <see langword="null" />.</returns>
		public T GetFirstAncestorOfType<T>(bool includeSelf)
		{
			return this.GetAncestors(includeSelf).OfType<T>().FirstOrDefault();
		}

		/// <summary>
		/// Determines whether this setup element instance is the ancestor of another setup element instance.
		/// </summary>
		/// <param name="other">The other setup element instance.</param>
		/// <returns><see langword="true" /> if this setup element instance is the ancestor of <paramref name="other" />;
		/// otherwise <see langword="false" />.</returns>
		public bool IsAncestorOf(SetupElement other)
		{
			if (other == null)
				throw new ArgumentNullException(nameof(other));

			return other.GetAncestors(false).Any(this.Equals);
		}

		/// <summary>
		/// Determines whether this setup element instance if a descendent of another setup element instance.
		/// </summary>
		/// <param name="other">The other setup elemnent instance.</param>
		/// <returns><see langword="true" /> if this setup element instance is a descendent of <paramref name="other" />;
		/// otherwise <see langword="false" />.</returns>
		public bool IsDescendentOf(SetupElement other)
		{
			if (other == null)
				throw new ArgumentNullException(nameof(other));

			return other.IsAncestorOf(this);
		}

		/// <summary>
		/// Gets the setup element instance that owns this setup element instance.
		/// </summary>
		/// <value>The setup.</value>
		public Setup Setup
		{
			get
			{
				return this.m_setup;
			}
			// The new setup is pushed to every property first. Only the first change away from
			// null then runs OnPreviewInitialized, sets HasBeenInitialized, runs OnInitialized and
			// finally blocks Lock, so Lock still works from within OnInitialized.
			internal set
			{
				if (!object.ReferenceEquals(this.m_setup, value))
				{
					this.m_setup = value;

					var info = this.GetProperties();
					foreach (var item in info.Properties)
						item.SetSetup(this, value);

					if (!this.m_hasBeenInitialized)
					{
						this.OnPreviewInitialized();
						this.m_hasBeenInitialized = true;
						this.OnInitialized();
						this.m_initializationComplete = true;
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="SetupElement"/> instance is in use by its parent.
		/// </summary>
		/// <value><see langword="true"/> if in use; or, <see langword="false"/> if not in use.</value>
		/// <remarks>Inuse is dependant on the parent and what type of the parents children it represents.
		/// Whether the element is needed is dependant on its parents settings, nothing more.</remarks>
		public bool InUse
		{
			get
			{
				return this.m_inUse;
			}
			// The first change only records that usage has been set, and raises ChildrenConfigured
			// at the end, after every property has received the new usage. On later changes away
			// from true, all properties are flagged before ClearErrors runs. ClearErrors only
			// clears flagged properties, so this order drops every property error as well as the
			// element errors.
			internal set
			{
				if (this.m_inUse != value)
				{
					var setInitialState = false;
					var info = this.GetProperties();
					if (this.m_usageSetAtLeastOnce)
					{
						if (this.m_inUse)
						{
							for (var i = 0; i < info.Count; i++)
								this.UpdateWhetherPropertyNeedsValidation(i, true);

							this.ClearErrors(info.Properties);
						}
					}
					else
					{
						this.m_usageSetAtLeastOnce = true;
						setInitialState = true;
					}

					// The field is updated before UsageChanged is raised and before the properties
					// are told, so handlers and properties read the new value.
					this.m_inUse = value;

					this.OnUsageChanged(EventArgs.Empty);

					foreach (var item in info.Properties)
						item.SetUsage(this, value);

					if (setInitialState)
						this.OnChildrenConfigured(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Occurs when the <see cref="P:DordaVio.Toolset.Setups.SetupElement.InUse" /> property has changed.
		/// </summary>
		public event EventHandler UsageChanged;

		/// <summary>
		/// Raises the <see cref="UsageChanged"/> event.
		/// </summary>
		/// <param name="e">The event data.</param>
		protected virtual void OnUsageChanged(EventArgs e)
		{
			this.UsageChanged?.Invoke(this, e);
		}

		/// <summary>
		/// Occurs after all the children of this <see cref="SetupElement" /> instance have been configured
		/// for the first time.  This event will not be raised if it occurred before this object is added
		/// to a <see cref="Setup" /> instance.
		/// </summary>
		/// <remarks>This event is raised within <see cref="InUse" /> (ie. it can be raised from an <see cref="InUse" />
		/// assignment or from the initial upadate to <see cref="Setup" />) that establishes the initial usage
		/// state of this instance, loaded from a setup file or mirrored from another setup element.
		/// This event may not be raised from property initialization as that requires <see cref="Setup" /> instance.</remarks>
		[SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Configured",
			Justification = "'Configured' used in a compound word as an adjective.")]
		public event EventHandler ChildrenConfigured;

		/// <summary>
		/// Raises the <see cref="ChildrenConfigured" /> event.
		/// </summary>
		/// <param name="e">Event data.</param>
		[SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Configured",
			Justification = "'Configured' used in a compound word as an adjective.")]
		protected virtual void OnChildrenConfigured(EventArgs e)
		{
			this.ChildrenConfigured?.Invoke(this, e);
		}

		/// <summary>
		/// Adds a validation error to this instance.
		/// </summary>
		/// <param name="error">The error to add.</param>
		/// <exception cref="ArgumentNullException"><paramref name="error"/> is <see langword="null"/>.</exception>
		protected internal void AddError(ValidationResult error)
		{
			// The error is mirrored into the owning setup, so Setup must be assigned.
			if (error == null)
				throw new ArgumentNullException(nameof(error));

			this.m_errors.Add(error);
			this.Setup.AddValidationResult(error);
			this.OnErrorsChanged(new DataErrorsChangedEventArgs(string.Empty));
		}

		/// <summary>
		/// Adds a range of validation errors to this instance.
		/// </summary>
		/// <param name="errors">The errors to add.</param>
		/// <exception cref="ArgumentNullException"><paramref name="errors"/> is <see langword="null"/>.</exception>
		protected void AddErrors(IEnumerable<ValidationResult> errors)
		{
			if (errors == null)
				throw new ArgumentNullException(nameof(errors));

			this.m_errors.AddRange(errors);
			this.Setup.AddValidationResults(errors);
			this.OnErrorsChanged(new DataErrorsChangedEventArgs(string.Empty));
		}

		/// <summary>
		/// Removes a range of validation errors to this instance.
		/// </summary>
		/// <param name="errors">The errors to remove.</param>
		/// <exception cref="ArgumentNullException"><paramref name="errors"/> is <see langword="null"/>.</exception>
		protected void RemoveErrors(IEnumerable<ValidationResult> errors)
		{
			if (errors == null)
				throw new ArgumentNullException(nameof(errors));

			// Each error removes its first equal entry.
			foreach (var item in errors)
				this.m_errors.Remove(item);
			this.Setup.RemoveValidationResults(errors);
			this.OnErrorsChanged(new DataErrorsChangedEventArgs(string.Empty));
		}

		/// <summary>
		/// Only properties currently flagged for validation lose their errors; element errors are
		/// always cleared. ErrorsChanged is raised even when nothing was removed.
		/// </summary>
		private void ClearErrors(IEnumerable<SmartProperty> items)
		{
			foreach (var item in items)
			{
				if (this.GetPropertyNeedsValidation(item.Index))
					this.ClearErrorsForProperty(item);
			}
			if (this.m_errors.Any())
			{
				this.Setup.RemoveValidationResults(this.m_errors);
				this.m_errors.Clear();
			}
			this.OnErrorsChanged(new DataErrorsChangedEventArgs(string.Empty));
		}

		internal bool GetPropertyNeedsValidation(int index)
		{
			return this.m_needsValidation[index];
		}

		internal void UpdateWhetherPropertyNeedsValidation(int index, bool isValidationNeeded)
		{
			this.m_needsValidation[index] = isValidationNeeded;
			if (isValidationNeeded)
				this.MarkAsNeedingValidation();
		}

		internal void MarkAsNeedingValidation()
		{
			this.m_isValidationPending = true;
		}
		
		/// <summary>
		/// Called when validation of this instance is requested.
		/// Use the validation helper methods to edit the validation information on this instance.
		/// </summary>
		protected virtual void OnValidate()
		{
			// Errors are cleared even for a disabled element, but the pending flag is reset only
			// when enabled. A disabled element therefore validates again on the next Validate
			// call.
			var info = this.GetProperties();
			this.ClearErrors(info.Properties);

			if (this.IsEnabled)
			{
				foreach (var item in info.Properties)
				{
					if (item.ShouldValidate(this))
						item.Validate(this);
				}
				this.m_isValidationPending = false;
			}
		}

		internal void Validate()
		{
			if (this.m_isValidationPending)
				this.OnValidate();
		}

		/// <summary>
		/// Gets a value indicating whether this instance has unsaved changes.
		/// </summary>
		/// <value><see langword="true"/> if this instance has unsaved changes; otherwise, <see langword="false"/>.</value>
		protected bool HasUnsavedChanges
		{
			get
			{
				return this.m_hasUnsavedChanges;
			}
			private set
			{
				// The hook runs only on an actual change.
				if (this.m_hasUnsavedChanges != value)
				{
					this.m_hasUnsavedChanges = value;
					this.OnHasUnsavedChangesChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Marks this instance as having unsaved changes.
		/// </summary>
		protected internal void MarkAsHavingUnsavedChanges()
		{
			// Propagates up the parent chain and stops at the first element that is already dirty
			// or not persisted by its parent. This keeps a dirty element's ancestors dirty up to
			// that point.
			if (this.m_isPersistedByParent && !this.HasUnsavedChanges)
			{
				this.HasUnsavedChanges = true;

				var parent = this.Parent;
				if (parent != null)
					parent.MarkAsHavingUnsavedChanges();
			}
		}

		/// <summary>
		/// Marks this instance as having no unsaved changes.
		/// </summary>
		protected void MarkAsNotHavingUnsavedChanges()
		{
			// Only this element is cleared; ancestors keep their state.
			this.HasUnsavedChanges = false;
		}

		/// <summary>
		/// Called when the <see cref="HasUnsavedChanges"/> property has changed value.
		/// </summary>
		/// <param name="args">Event data.</param>
		protected virtual void OnHasUnsavedChangesChanged(EventArgs args)
		{
		}

		internal void SetNotPersistedByParent()
		{
			// The change is passed to every property once; later calls do nothing while the flag
			// stays false. Such elements are not marked dirty by MarkAsHavingUnsavedChanges or
			// Load.
			if (this.m_isPersistedByParent)
			{
				this.m_isPersistedByParent = false;
				var info = this.GetProperties();
				foreach (var item in info.Properties)
					item.InternalSetDataNotPersistedByParent(this);
			}
		}

		internal bool GetIsNotPersisted(int index)
		{
			return this.m_isNotPersisted[index];
		}

		internal void SetIsNotPersisted(int index, bool state)
		{
			this.m_isNotPersisted[index] = state;
		}

		internal bool TryGetChildTypeInternal(SetupElement child, out Guid type)
		{
			return this.TryGetChildType(child, out type);
		}

		/// <summary>
		/// Attempts to get the <paramref name="child"/> type for this instance.
		/// </summary>
		/// <param name="child">The child element.</param>
		/// <param name="type">The child type.</param>
		/// <returns><see langword="true" /> if this instance supports the type,
		/// otherwise <see langword="false" />.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="child"/> is <see langword="null"/>.</exception>
		protected virtual bool TryGetChildType(SetupElement child, out Guid type)
		{
			if (child == null)
				throw new ArgumentNullException(nameof(child));

			type = Guid.Empty;
			return false;
		}

		internal bool TryAddChildOfTypeInternal(Guid type, BinaryReader reader)
		{
			// The reader is checked here so overrides of TryAddChildOfType can rely on it.
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));

			return this.TryAddChildOfType(type, reader);
		}

		/// <summary>
		/// Attempts to add a new child of type<paramref name="type"/> to this instance.
		/// </summary>
		/// <param name="type">The child type.</param>
		/// <param name="reader">The binary reader containing serialized data for the child setup element.</param>
		/// <returns><see langword="true" /> if the child was added.
		/// <see langword="false" /> if this instance does not support the type or adding the child failed
		/// for some other reason.</returns>
		protected virtual bool TryAddChildOfType(Guid type, BinaryReader reader)
		{
			return false;
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1",
			Justification = "Backward compatibility with other component libraries.")]
		[Obsolete("AddChildOfTypeInternal should be used")]
		internal bool TryCreateChildOfTypeInternal(Guid type, out SetupElement child)
		{
			return this.TryCreateChildOfType(type, out child);
		}

		/// <summary>
		/// Attempts to create a new child, of type <paramref name="type"/>, for this instance.
		/// </summary>
		/// <param name="type">The child type.</param>
		/// <param name="child">The child element.</param>
		/// <returns><see langword="true" /> if the child was instantiated,
		/// otherwise <see langword="false" />.</returns>
		[Obsolete("AddChildOfType should be overridden, not this")]
		protected virtual bool TryCreateChildOfType(Guid type, out SetupElement child)
		{
			child = null;
			return false;
		}

		internal bool TryRemoveChildInternal(SetupElement child)
		{
			return this.TryRemoveChild(child);
		}

		/// <summary>
		/// Attempts to remove a child instance.
		/// </summary>
		/// <param name="child">The child instance.</param>
		/// <returns><see langword="true" /> if this instance supports removing the child instance,
		/// otherwise <see langword="false" />.</returns>
		protected virtual bool TryRemoveChild(SetupElement child)
		{
			if (child == null)
				throw new ArgumentNullException(nameof(child));

			return false;
		}

		/// <summary>
		/// Finds the first setup node of type <typeparamref name="T"/> among this object and its ancestors. If none is found
		/// and this setup element has been initialized, the first such setup node of the owning setup is returned.
		/// </summary>
		/// <returns>The setup node if found; otherwise <see langword="null"/>.</returns>
		public T FindSetupNode<T>() where T: SetupNode
		{
			// The element itself and its nearest ancestors win over setup nodes found through the
			// owning setup.
			var result = this.GetAncestors(true).OfType<T>().FirstOrDefault();
			//Handle the case where setup node is activated for elements that are not part of a setup node
			if (result == null && HasBeenInitialized)
				result = Setup.SetupNodes.OfType<T>().FirstOrDefault();
			return result;
		}

		/// <summary>
		/// Finds the setup node used for editing this setup element. This is done by looking at this object and all
		/// its ancestors for <see cref="EditingNodeAttribute"/> attributes, or for an ancestor that is itself a setup node.
		/// </summary>
		/// <returns>If found, the <see cref="SetupNode"/> else <see langword="null"/>.</returns>
		public SetupNode FindEditingSetupNode()
		{
			SetupNode setupNode = null;

			// For each element, from this one upward, an EditingNode attribute is tried before
			// checking whether the element is itself a setup node. The nearest hit wins.
			foreach (var setupElement in GetAncestors(true))
			{
				setupNode = GetEditingSetupNode(setupElement);

				if (setupNode == null)
					setupNode = setupElement as SetupNode;

				if (setupNode != null)
					break;
			}

			return setupNode;
		}

		private SetupNode GetEditingSetupNode(SetupElement element)
		{
			SetupNode result = null;

			// Inherited attributes count. An abstract node type matches any subclass, a concrete
			// one only that exact type. Before initialization nothing is found.
			if (HasBeenInitialized)
			{
				foreach (EditingNodeAttribute editingNodeAttribute in element.GetType().
				GetCustomAttributes(typeof(EditingNodeAttribute), true).
				Cast<EditingNodeAttribute>())
				{
					if (editingNodeAttribute.NodeType.IsAbstract)
					{
						result = Setup.SetupNodes.FirstOrDefault(setupNode => setupNode.GetType().
								IsSubclassOf(editingNodeAttribute.NodeType));
					}
					else
					{
						result = Setup.SetupNodes.FirstOrDefault(setupNode => editingNodeAttribute.NodeType == setupNode.GetType());
					}

					if (result != null)
						break;
				}
			}

			return result;
		}

		/// <summary>
		/// Gets the error message for this instance.
		/// </summary>
		/// <value>Always the empty string.</value>
		public string Error => string.Empty;

		/// <summary>
		/// Gets the first critical or error validation message for the given property.
		/// </summary>
		/// <param name="columnName">The property name.</param>
		/// <returns>The error message, or the empty string if there is none.</returns>
		public string this[string columnName]
		{
			// Warnings and lower severities are skipped; only the first Critical or Error
			// description is returned.
			get
			{
				var result = string.Empty;
				var errors = this.GetErrors(columnName);
				foreach (var item in errors)
				{
					var validationResult = item as ValidationResult;
					if (validationResult != null)
					{
						if (validationResult.Severity == ValidationSeverity.Critical || validationResult.Severity == ValidationSeverity.Error)
						{
							result = validationResult.Description;
							break;
						}
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance or its properties have validation errors.
		/// </summary>
		/// <value><see langword="true"/> if this instance has errors; otherwise, <see langword="false"/>.</value>
		public virtual bool HasErrors
		{
			get
			{
				// Element errors and property errors are checked first. Linked error properties
				// declared on this type then add the errors of the child element stored in that
				// property. The search stops at the first error found.
				var result = m_errors.Any() || m_propertyErrors.Any(list => list != null && list.Any());
				if (!result)
				{
					var thisType = this.GetType();
					var info = GetProperties();
					foreach (var item in info.Properties)
					{
						foreach (var linkedPropertyInfo in item.GetLinkedErrorProperties())
						{
							if (linkedPropertyInfo.Property.IsOnDerivedType(thisType))
							{
								var element = m_rawValues[linkedPropertyInfo.Property.Index] as SetupElement;
								if (element != null)
								{
									result = element.GetErrors(linkedPropertyInfo.ChildPropertyName).Cast<object>().Any();
									if (result)
										break;
								}
							}
						}
						if (result)
							break;
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Occurs when validation errors have changed on this instance.
		/// </summary>
		public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;
		/// <summary>
		/// The explicit implementation routes subscribers to a separate private event, which
		/// OnErrorsChanged raises alongside ErrorsChanged.
		/// </summary>
		event EventHandler<System.ComponentModel.DataErrorsChangedEventArgs> System.ComponentModel.INotifyDataErrorInfo.ErrorsChanged
		{
			add { this.m_systemComponentModelErrorsChangedHandler += value; }
			remove { this.m_systemComponentModelErrorsChangedHandler -= value; }
		}

		private event EventHandler<System.ComponentModel.DataErrorsChangedEventArgs> m_systemComponentModelErrorsChangedHandler;

		internal void RaiseLinkedErrorsChanged()
		{
			OnErrorsChanged(new DataErrorsChangedEventArgs(string.Empty));
			OnAllPropertiesChanged();
		}

		/// <summary>
		/// Gets the errors for a property on this instance.
		/// </summary>
		/// <param name="propertyName">The property name.</param>
		/// <returns>The validation errors for this given property.</returns>
		public virtual IEnumerable GetErrors(string propertyName)
		{
			// This is a lazy iterator, so errors are read when enumerated, not when the method is
			// called. A null or empty name yields element errors, then all property errors, then
			// linked child errors. An unknown name yields nothing.
			if (string.IsNullOrEmpty(propertyName))
			{
				foreach (var item in this.m_errors)
					yield return item;
				foreach (var item in this.m_propertyErrors)
				{
					if (item != null)
					{
						foreach (var error in item)
							yield return error;
					}
				}
				var thisType = this.GetType();
				var info = this.GetProperties();
				foreach (var item in info.Properties)
				{
					foreach (var linkedPropertyInfo in item.GetLinkedErrorProperties())
					{
						if (linkedPropertyInfo.Property.IsOnDerivedType(thisType))
						{
							var element = this.m_rawValues[linkedPropertyInfo.Property.Index] as SetupElement;
							if (element != null)
							{
								foreach (var error in element.GetErrors(linkedPropertyInfo.ChildPropertyName))
									yield return error;
							}
						}
					}
				}
			}
			else
			{
				var info = this.GetProperties();
				var index = -1;
				foreach (var item in info.Properties)
				{
					if (item.Name == propertyName)
					{
						index = item.Index;
						break;
					}
				}
				if (index >= 0)
				{
					var list = this.m_propertyErrors[index];
					if (list != null)
					{
						foreach (var item in list)
							yield return item;
					}
					// Indices follow list order, so ElementAt(index) returns the property matched
					// above.
					SmartProperty property = info.Properties.ElementAt(index);
					var thisType = this.GetType();
					foreach (var linkedPropertyInfo in property.GetLinkedErrorProperties())
					{
						// A linked property contributes its own errors and, when it holds a
						// SetupElement, that element's errors for the linked child property name.
						if (linkedPropertyInfo.Property.IsOnDerivedType(thisType))
						{
							var linkedErrors = this.m_propertyErrors[linkedPropertyInfo.Property.Index];
							if (linkedErrors != null)
							{
								foreach (var error in linkedErrors)
									yield return error;
							}
							var element = this.m_rawValues[linkedPropertyInfo.Property.Index] as SetupElement;
							if (element != null)
							{
								foreach (var error in element.GetErrors(linkedPropertyInfo.ChildPropertyName))
									yield return error;
							}
						}
					}
				}
			}
		}

		private void InitializeErrorsForProperty(SmartProperty item)
		{
			var isHiddenProperty = item.IsHiddenProperty;
			var collection = item.Name;
			// A property's error list is created on first use; until then its slot stays null.
			if (this.m_propertyErrors[item.Index] == null)
				this.m_propertyErrors[item.Index] = new List<ValidationResult>();
		}

		/// <summary>
		/// Raises the <see cref="ErrorsChanged"/> event.
		/// </summary>
		/// <param name="args">The event data.</param>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0",
			Justification = "DataErrorsChangedEventArgs checks this already.")]
		protected virtual void OnErrorsChanged(DataErrorsChangedEventArgs args)
		{
			// A named property also raises PropertyChanged so bindings re-read the indexer. Both
			// this library's ErrorsChanged and System.ComponentModel's are raised, and HasErrors
			// is always reported as changed. An empty name refers to the element as a whole.
			if (args == null)
				throw new ArgumentNullException(nameof(args));

			if (!string.IsNullOrEmpty(args.PropertyName))
				this.OnPropertyChanged(new PropertyChangedEventArgs(args.PropertyName));

			this.ErrorsChanged?.Invoke(this, args);

			this.m_systemComponentModelErrorsChangedHandler?.Invoke(this,
				new System.ComponentModel.DataErrorsChangedEventArgs(args.PropertyName));

			OnPropertyChanged(s_hasErrorsEventArgs);
		}

		/// <summary>
		/// Removes the current errors on a property.
		/// </summary>
		/// <param name="item">The item to remove errors for.</param>
		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
			Justification = "Only the needed version of this needs to be callable."),
		SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0",
			Justification = "False positive. The ArgumentNulLException is thrown.")]
		protected internal virtual void ClearErrorsForProperty(SmartProperty item)
		{
			if (item == null)
				throw new ArgumentNullException(nameof(item));

			// Errors are also removed from the setup's aggregate, and the property is flagged for
			// validation again. Nothing is raised when the property had no errors. Hidden
			// properties report an empty name, so their errors count as element-level.
			var list = this.m_propertyErrors[item.Index];
			if (list != null && list.Any())
			{
				this.Setup.RemoveValidationResults(list);
				list.Clear();
				UpdateWhetherPropertyNeedsValidation(item.Index, true);
				this.OnErrorsChanged(new DataErrorsChangedEventArgs(item.IsHiddenProperty ? string.Empty : item.Name));
			}
		}

		/// <summary>
		/// Removes the current errors of all properties.
		/// </summary>
		protected void ClearAllPropertyErrors()
		{
			var info = GetProperties();
			foreach (var item in info.Properties)
				ClearErrorsForProperty(item);
		}

		/// <summary>
		/// Adds an error to a property on this instance.
		/// </summary>
		/// <param name="item">The property being errored.</param>
		/// <param name="error">The error to add.</param>
		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
			Justification = "Only the needed version of this needs to be callable."),
		SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0",
			Justification = "False positive. The ArgumentNulLException is thrown.")]
		protected internal void AddErrorForProperty(SmartProperty item, ValidationResult error)
		{
			if (item == null)
				throw new ArgumentNullException(nameof(item));
			if (error == null)
				throw new ArgumentNullException(nameof(error));

			this.InitializeErrorsForProperty(item);
			this.m_propertyErrors[item.Index].Add(error);
			this.Setup.AddValidationResult(error);
			this.OnErrorsChanged(new DataErrorsChangedEventArgs(item.IsHiddenProperty ? string.Empty : item.Name));
		}

		/// <summary>
		/// Adds a range of errors to a property on this instance.
		/// </summary>
		/// <param name="item">The property being errored.</param>
		/// <param name="errors">The errors to add.</param>
		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
			Justification = "Only the needed version of this needs to be callable."),
		SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0",
			Justification = "False positive. The ArgumentNulLException is thrown.")]
		protected internal void AddErrorsForProperty(SmartProperty item, IEnumerable<ValidationResult> errors)
		{
			if (item == null)
				throw new ArgumentNullException(nameof(item));
			if (errors == null)
				throw new ArgumentNullException(nameof(errors));

			// An empty sequence changes nothing and raises no event. The sequence is enumerated
			// three times, so it must yield the same items each time.
			if (errors.Any())
			{
				this.InitializeErrorsForProperty(item);
				this.m_propertyErrors[item.Index].AddRange(errors);
				this.Setup.AddValidationResults(errors);
				this.OnErrorsChanged(new DataErrorsChangedEventArgs(item.IsHiddenProperty ? string.Empty : item.Name));
			}
		}

		/// <summary>
		/// Calls to this method are compiled only in DEBUG builds.
		/// </summary>
		[Conditional("DEBUG")]
		[DebuggerStepThrough]
		private void VerifyPropertyName(string name)
		{
			if (GetType().GetProperty(name) == null)
				throw new ArgumentException("Invalid property name " + name);
		}

		/// <summary>
		/// Occurs when a property on this instance has changed.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises the <see cref="PropertyChanged"/> event.
		/// </summary>
		/// <param name="args">The event data.</param>
		protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
		{
			this.PropertyChanged?.Invoke(this, args);
		}

		/// <summary>
		/// Raises the <see cref="PropertyChanged"/> event asserting all properties have changed.
		/// </summary>
		protected void OnAllPropertiesChanged()
		{
			this.RaisePropertyChanged(PropertyChangedEventArgsExtensions.All);
		}

		internal void RaisePropertyChanged(PropertyChangedEventArgs args)
		{
			OnPropertyChanged(args);
		}

		/// <summary>
		/// Raises a strongly typed <see cref="EventHandler{TEventArgs}"/> only if there are any registered listeners.
		/// </summary>
		/// <typeparam name="T">The <seealso cref="EventArgs"/> type associated with this <see cref="EventHandler{TEventArgs}"/>.</typeparam>
		/// <param name="handler">The <see cref="EventHandler{TEventArgs}"/> to raise</param>
		/// <param name="args">The <typeparamref name="T"/> containing the event data</param>
		[SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate", Justification = "Static methods that raise events are not what this message is meant to address")]
		protected void NotifyEventHandler<T>(EventHandler<T> handler, T args) where T : EventArgs
		{
			if (handler != null)
			{
				handler(this, args);
			}
		}

		/// <summary>
		/// Raises a <see cref="EventHandler"/> event with <see cref="EventArgs"/> as the event data.
		/// </summary>
		/// <param name="handler">The <see cref="EventHandler"/> to raise</param>
		/// <param name="args">The <see cref="EventArgs"/> containing the event data</param>
		protected void NotifyEventHandler(EventHandler handler, EventArgs args)
		{
			if (handler != null)
			{
				handler(this, args);
			}
		}

		/// <summary>
		/// Raises a <see cref="EventHandler"/> event with <see cref="EventArgs.Empty"/> as the event data.
		/// </summary>
		/// <param name="handler">The <see cref="EventHandler"/> to raise</param>
		protected void NotifyEventHandler(EventHandler handler)
		{
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		private sealed class PropertyInformation
		{
			private readonly List<SmartProperty> m_items = new List<SmartProperty>();

			public PropertyInformation()
			{
			}

			/// <summary>
			/// Copies the base list so later merges do not change it.
			/// </summary>
			public PropertyInformation(PropertyInformation information)
			{
				this.m_items.AddRange(information.Properties);
			}

			public IEnumerable<SmartProperty> Properties => this.m_items;

			public void Add(SmartProperty item)
			{
				this.m_items.Add(item);
			}

			public void Merge(PropertyInformation information)
			{
				this.m_items.AddRange(information.Properties);
			}

			public bool Contains(SmartProperty item)
			{
				return this.m_items.Contains(item);
			}

			public int Count => this.m_items.Count;
		}
	}
}

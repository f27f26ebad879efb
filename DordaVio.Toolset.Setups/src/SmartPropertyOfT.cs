using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq.Expressions;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// A property of a setup element whose value is kept by the element (see <see cref="SetupElement.CreateProperty{TData, TSetupElement}"/>):
	/// setting it records the change for undo, marks the element for validation and as changed, and keeps a child
	/// element (or collection) attached to its parent. A value set while saved data is read (<see cref="Read"/>) is
	/// no change: it is only marked for validation.
	/// </summary>
	/// <typeparam name="TData">The type of the value.</typeparam>
	/// <typeparam name="TSetupElement">The setup element type the property is declared on.</typeparam>
	public sealed class SmartProperty<TData, TSetupElement> : SmartProperty
		where TSetupElement : SetupElement
	{
		private readonly SmartPropertyData<TSetupElement, TData> m_data;
		private readonly ISmartPropertyPersistence<TSetupElement, TData> m_persistence;
		private readonly IEqualityComparer<TData> m_comparer;
		private PropertyChangedEventArgs m_propertyChangedEventArgs;

		internal SmartProperty(Expression<Func<TSetupElement, TData>> get, SmartPropertyData<TSetupElement, TData> data)
			: base(data is ISmartPropertyPersistence<TSetupElement, TData>, false)
		{
			m_data = data;
			m_persistence = data as ISmartPropertyPersistence<TSetupElement, TData>;
			m_comparer = data.GetDataEqualityComparer();
			Name = GetMemberName(get);
			m_propertyChangedEventArgs = new PropertyChangedEventArgs(Name);
			data.SetConnectedProperty(this);
			data.SetPropertyName(Name);
		}

		internal SmartProperty(SmartPropertyData<TSetupElement, TData> data)
			: base(data is ISmartPropertyPersistence<TSetupElement, TData>, true)
		{
			m_data = data;
			m_persistence = data as ISmartPropertyPersistence<TSetupElement, TData>;
			m_comparer = data.GetDataEqualityComparer();
			data.SetConnectedProperty(this);
		}

		private static string GetMemberName(Expression<Func<TSetupElement, TData>> get)
		{
			var body = get.Body;
			while (body is UnaryExpression unary)
				body = unary.Operand;
			return body is MemberExpression member ? member.Member.Name : null;
		}

		/// <summary>Gets the value of this property on the given element.</summary>
		public TData GetValue(TSetupElement setupElement)
		{
			if (setupElement == null)
				throw new ArgumentNullException(nameof(setupElement));
			var raw = setupElement.GetRawValue(Index);
			return raw == null ? default(TData) : (TData)raw;
		}

		/// <summary>
		/// Sets the value of this property on the given element. Within a setup the change is recorded on the
		/// current undo token (a token is opened for it when none is). While saved data is read on this thread,
		/// nothing is recorded or marked as changed.
		/// </summary>
		public void SetValue(TSetupElement setupElement, TData value)
		{
			if (setupElement == null)
				throw new ArgumentNullException(nameof(setupElement));

			var oldValue = GetValue(setupElement);
			if (m_comparer.Equals(oldValue, value))
				return;

			var setup = setupElement.Setup;
			var reading = SmartPropertyReading.Depth > 0;
			// Changes derived from an undo or redo being replayed are not recorded again.
			var record = !reading && m_data.ParticipateInUndo && setup != null && !setup.IsPerformingUndoOrRedo;
			using (var token = record ? setupElement.GetUndoToken(Name ?? "Set value") : null)
			{
				Apply(setupElement, oldValue, value);
				if (token != null)
					RecordChange(setupElement, new ValueChangeAction(this, oldValue, value), token);
				else if (reading)
					Revalidate(setupElement);
				else
					MarkNeedsValidationAndUnsavedChanges(setupElement);
				RaiseChangeEvents(setupElement, value);
			}
		}

		/// <summary>Reads the value of this property from the reader (the data of the property persists it).</summary>
		public void Read(TSetupElement setupElement, BinaryReader reader)
		{
			if (m_persistence == null)
				throw new NotSupportedException(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.CannotPersistType, typeof(TData).Name));
			SmartPropertyReading.Depth++;
			try
			{
				m_persistence.Read(this, setupElement, reader);
			}
			finally
			{
				SmartPropertyReading.Depth--;
			}
		}

		/// <summary>Writes the value of this property to the writer.</summary>
		public void Write(TSetupElement setupElement, BinaryWriter writer)
		{
			if (m_persistence == null)
				throw new NotSupportedException(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.CannotPersistType, typeof(TData).Name));
			m_persistence.Write(writer, GetValue(setupElement));
		}

		private void Apply(TSetupElement setupElement, TData oldValue, TData newValue)
		{
			if (oldValue != null && m_data.NeedToSetParent)
			{
				if (m_data.HasChildSetupElement)
					m_data.UnlinkDataErrors(oldValue);
				m_data.SetDataUsage(oldValue, false);
				m_data.SetDataParent(oldValue, null);
			}

			setupElement.SetRawValue(Index, newValue);

			if (newValue != null && m_data.NeedToSetParent)
			{
				// A value that this property does not persist (or that an element not persisted holds) is not saved
				// with the element, so its changes, those made before it is attached included, do not mark the element.
				if (m_persistence == null || setupElement.GetIsNotPersisted(Index))
					m_data.SetDataNotPersistedByParent(newValue);
				m_data.SetDataParent(newValue, setupElement);
				if (m_data.HasChildSetupElement)
					m_data.LinkDataErrors(newValue);
				if (setupElement.LockedByParent && m_data.SupportsLocking)
					m_data.LockData(newValue);
				if (!setupElement.IsEnabled)
					m_data.DisableData(newValue);
				if (setupElement.Setup != null)
					m_data.SetDataSetup(newValue, setupElement.Setup);
				m_data.SetDataUsage(newValue, setupElement.InUse);
			}
		}

		private void RaiseChangeEvents(TSetupElement setupElement, TData value)
		{
			m_data.Notify?.Invoke(setupElement, value);
			if (m_propertyChangedEventArgs != null)
				setupElement.RaisePropertyChanged(m_propertyChangedEventArgs);
		}

		private bool HasChildData(SetupElement setupElement, out TData data)
		{
			data = GetValue((TSetupElement)setupElement);
			return data != null && m_data.NeedToSetParent;
		}

		protected internal override void SetUsage(SetupElement setupElement, bool isInUse)
		{
			if (HasChildData(setupElement, out var data))
				m_data.SetDataUsage(data, isInUse);
		}

		protected internal override void Lock(SetupElement setupElement)
		{
			if (m_data.SupportsLocking && HasChildData(setupElement, out var data))
				m_data.LockData(data);
		}

		protected internal override void Unlock(SetupElement setupElement)
		{
			if (m_data.SupportsLocking && HasChildData(setupElement, out var data))
				m_data.UnlockData(data);
		}

		protected internal override void SetSetup(SetupElement setupElement, Setup setup)
		{
			if (!HasChildData(setupElement, out var data))
				return;
			// The top element (the root folder), which no holder holds, is given its setup once, as the setup is opened:
			// what its elements derive as they initialize then, on the data just read, is no change, as what is read.
			var opening = setupElement.Parent == null;
			if (opening)
				SmartPropertyReading.Depth++;
			try
			{
				m_data.SetDataSetup(data, setup);
			}
			finally
			{
				if (opening)
					SmartPropertyReading.Depth--;
			}
		}

		protected internal override bool HasChildSetupElementWithProperty(string childPropertyName)
		{
			return m_data.HasChildSetupElementWithProperty(childPropertyName);
		}

		public override void Enable(SetupElement setupElement)
		{
			if (HasChildData(setupElement, out var data))
				m_data.EnableData(data);
		}

		public override void Disable(SetupElement setupElement)
		{
			if (HasChildData(setupElement, out var data))
				m_data.DisableData(data);
		}

		protected override void SetDataNotPersistedByParent(SetupElement setupElement)
		{
			setupElement.SetIsNotPersisted(Index, true);
			if (HasChildData(setupElement, out var data))
				m_data.SetDataNotPersistedByParent(data);
		}

		protected override void OnValidate(SetupElement setupElement)
		{
			var element = (TSetupElement)setupElement;
			m_data.ValidateData(element, GetValue(element));
		}

		protected internal override bool IsOnDerivedType(Type derivedType)
		{
			return derivedType == typeof(TSetupElement) || derivedType.IsSubclassOf(typeof(TSetupElement));
		}

		internal override bool IsChildSetupElement(SetupElement setupElement, SetupElement child)
		{
			return HasChildData(setupElement, out var data) && m_data.IsSetupElementAChildOfData(data, child);
		}

		internal override SetupElement GetElement(SetupElement setupElement, string itemName)
		{
			return HasChildData(setupElement, out var data) ? m_data.GetElementForData(data, itemName) : null;
		}

		internal override SetupElement GetElementWithInternalUri(SetupElement setupElement, string itemName, string internalUriName)
		{
			return HasChildData(setupElement, out var data) ? m_data.GetElementForDataWithInternalUri(data, itemName, internalUriName) : null;
		}

		internal override string GetNameForElement(SetupElement setupElement, SetupElement child)
		{
			return HasChildData(setupElement, out var data) ? m_data.GetNameForData(data, child) : null;
		}

		internal override bool HasCorrectBaseClass(SetupElement child)
		{
			return child is TData;
		}

		internal override bool IsAbstract => typeof(TData).IsAbstract;

		/// <summary>
		/// The undo action of a value change: applying it sets the value it replaced (undo) or the value it set (redo).
		/// </summary>
		private sealed class ValueChangeAction : UndoRedoAction
		{
			private readonly SmartProperty<TData, TSetupElement> m_property;
			private readonly TData m_oldValue;
			private readonly TData m_newValue;
			private TData m_current;

			public ValueChangeAction(SmartProperty<TData, TSetupElement> property, TData oldValue, TData newValue)
			{
				m_property = property;
				m_oldValue = oldValue;
				m_newValue = newValue;
			}

			protected override void Apply(SetupElement setupElement, bool undoing)
			{
				var element = (TSetupElement)setupElement;
				m_current = undoing ? m_oldValue : m_newValue;
				m_property.Apply(element, m_property.GetValue(element), m_current);
				m_property.MarkNeedsValidationAndUnsavedChanges(element);
			}

			protected override void Notify(SetupElement setupElement)
			{
				m_property.RaiseChangeEvents((TSetupElement)setupElement, m_current);
			}
		}
	}

	/// <summary>
	/// Counts the property reads in progress on each thread, and the opening of a setup (its elements initialized on the
	/// data read): a value set while one runs (the data of the element being loaded, its children's included) is no change
	/// of the setup.
	/// </summary>
	internal static class SmartPropertyReading
	{
		[ThreadStatic]
		internal static int Depth;
	}
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Setups.ViewModels
{
	/// <summary>
	/// Implements a view-model (MVVM) base class that supports data validation.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class ViewModelBase : DisposableNotifyPropertyChangedBase, INotifyDataErrorInfo, IDataErrorInfo
	{
		/// <summary>
		/// Kept as an explicit delegate field so OnErrorsChanged can copy it into a local before
		/// invoking, which avoids a race with a handler unsubscribing between the null check and
		/// the call.
		/// </summary>
		private EventHandler<DataErrorsChangedEventArgs> m_errorsChanged;

		private SetupElement m_setupElement;
		private readonly PropertyChangedEventArgs m_hasErrorsEventArgs;

		// Used for mapping properties
		private Dictionary<string, PropertyData> m_propertyMap;
		/// <summary>
		/// Keyed by the mapped element's property name; one mapped name can back several local
		/// properties, possibly on different elements, so each key holds a list.
		/// </summary>
		private Dictionary<string, List<PropertyData>> m_reversePropertyMap;

		/// <summary>
		/// Initializes a new instance of <see cref="ViewModelBase"/>.
		/// </summary>
		/// <param name="setupElement"></param>
		protected ViewModelBase(SetupElement setupElement)
		{
			if (setupElement == null) throw new ArgumentNullException("setupElement");

			m_setupElement = setupElement;
			// Built once so every OnErrorsChanged call raises the HasErrors change with the same
			// args object instead of parsing the expression each time.
			m_hasErrorsEventArgs = CreatePropertyChangedEventArgs(() => HasErrors);
			m_setupElement.ErrorsChanged += setupElement_ErrorsChanged;
			// Only a null or empty property name is forwarded, as an all-properties change; named
			// changes on the element are not relayed.
			m_setupElement.PropertyChanged += setupElement_PropertyChanged;
		}

		/// <summary>
		/// Releases managed and unmanaged resources.
		/// </summary>
		/// <param name="disposing">Set to true to release managed and unmanaged resources; false to release unmanaged resources only.</param>
		protected override void Dispose(bool disposing)
		{
			if (m_setupElement != null)
			{
				m_setupElement.ErrorsChanged -= setupElement_ErrorsChanged;
				m_setupElement.PropertyChanged -= setupElement_PropertyChanged;
				// Clearing the field makes a second Dispose a no-op. Elements added through the
				// three-argument MapPropertyErrors are not unsubscribed here.
				m_setupElement = null;
			}
		}

		/// <summary>
		/// Adds a property mapping for data errors.
		/// </summary>
		/// <typeparam name="TLocal"></typeparam>
		/// <typeparam name="TMapped"></typeparam>
		/// <param name="localProperty"></param>
		/// <param name="mappedProperty"></param>
		[SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
		[SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters")]
		protected void MapPropertyErrors<TLocal, TMapped>(Expression<Func<TLocal>> localProperty, Expression<Func<TMapped>> mappedProperty)
		{
			MapPropertyErrorsCommon(localProperty, mappedProperty, m_setupElement);
		}

		/// <summary>
		/// Adds a property mapping for data errors.
		/// </summary>
		/// <typeparam name="TLocal"></typeparam>
		/// <typeparam name="TMapped"></typeparam>
		/// <param name="localProperty"></param>
		/// <param name="mappedProperty"></param>
		/// <param name="setupElement"></param>
		[SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters")]
		[SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
		protected void MapPropertyErrors<TLocal, TMapped>(Expression<Func<TLocal>> localProperty, Expression<Func<TMapped>> mappedProperty, SetupElement setupElement)
		{
			if (setupElement == null) throw new ArgumentNullException("setupElement");

			// The mapping is recorded before subscribing, so a failing Add for a duplicate local
			// name leaves no stray handler attached.
			MapPropertyErrorsCommon(localProperty, mappedProperty, setupElement);

			if (setupElement != m_setupElement)
				setupElement.ErrorsChanged += setupElement_ErrorsChanged;
		}

		/// <summary>
		/// Removes a property mapping for data errors.
		/// </summary>
		/// <typeparam name="TLocal"></typeparam>
		/// <typeparam name="TMapped"></typeparam>
		/// <param name="localProperty"></param>
		/// <param name="mappedProperty"></param>
		/// <param name="setupElement"></param>
		[SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters")]
		[SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
		protected void RemovePropertyErrorsMapping<TLocal, TMapped>(Expression<Func<TLocal>> localProperty, Expression<Func<TMapped>> mappedProperty, SetupElement setupElement)
		{
			if (setupElement == null) throw new ArgumentNullException("setupElement");
			if (localProperty == null) throw new ArgumentNullException("localProperty");
			if (mappedProperty == null) throw new ArgumentNullException("mappedProperty");

			var localName = ExtractPropertyName(localProperty);
			var mappedName = ExtractPropertyName(mappedProperty);

			// The local name is removed even if it was mapped to a different element than the one
			// passed.
			m_propertyMap.Remove(localName);

			List<PropertyData> list;

			if (m_reversePropertyMap.TryGetValue(mappedName, out list))
			{
				var data = list.FirstOrDefault(p => p.Element == setupElement && p.Name == localName);
				if (data != null)
					list.Remove(data);
			}

			// Unsubscribing removes one handler instance, matching the one added by the
			// three-argument MapPropertyErrors for this element; the own element keeps its handler.
			if (setupElement != m_setupElement)
				setupElement.ErrorsChanged -= setupElement_ErrorsChanged;
		}

		/// <summary>
		/// Both maps are created lazily on first use, so every reader must allow them to be null. A
		/// local property may be mapped only once, since Dictionary.Add throws on a duplicate key.
		/// </summary>
		private void MapPropertyErrorsCommon<TLocal, TMapped>(Expression<Func<TLocal>> localProperty, Expression<Func<TMapped>> mappedProperty, SetupElement setupElement)
		{
			if (localProperty == null) throw new ArgumentNullException("localProperty");
			if (mappedProperty == null) throw new ArgumentNullException("mappedProperty");

			if (m_propertyMap == null)
			{
				m_propertyMap = new Dictionary<string, PropertyData>();
				m_reversePropertyMap = new Dictionary<string, List<PropertyData>>();
			}

			var localName = ExtractPropertyName(localProperty);
			var mappedName = ExtractPropertyName(mappedProperty);

			m_propertyMap.Add(localName, new PropertyData(mappedName, setupElement));

			List<PropertyData> list;

			if (!m_reversePropertyMap.TryGetValue(mappedName, out list))
			{
				list = new List<PropertyData>();
				m_reversePropertyMap.Add(mappedName, list);
			}

			list.Add(new PropertyData(localName, setupElement));
		}

		private void setupElement_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
		{
			// We always report errors for the mapped properties.
			// So we have to check to see if there are mapped properties
			// for this situation.

			bool reportedMappedProperty = false;
			List<PropertyData> list;

			// Errors from a mapped element are renamed to the local property. Anything unmatched,
			// including null names for class-level errors, is passed on unchanged.
			if (e.PropertyName != null && m_reversePropertyMap != null && m_reversePropertyMap.TryGetValue(e.PropertyName, out list))
			{
				foreach (var propertyMap in list)
				{
					// The sender check stops one element's error on a shared property name from
					// being reported for a mapping that belongs to another element.
					if (propertyMap.Element == sender)
					{
						OnErrorsChanged(new DataErrorsChangedEventArgs(propertyMap.Name));
						reportedMappedProperty = true;
					}
				}
			}

			if (!reportedMappedProperty)
			{
				OnErrorsChanged(e);
			}
		}

		private void setupElement_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (String.IsNullOrEmpty(e.PropertyName))
			{
				OnAllPropertiesChanged();
			}
		}

		/// <summary>
		/// Gets the underlying <see cref="SetupElement"/>.
		/// </summary>
		protected SetupElement SetupElement
		{
			get { return m_setupElement; }
		}

		/// <summary>
		/// Gets the validation errors for a specified property or for the entire class.
		/// </summary>
		/// <param name="propertyName">Property to retrieve validation errors for; or
		/// <see langword="null"/>  to retrieve class-level errors.</param>
		/// <returns>The validation errors for the property or class.</returns>
		public IEnumerable GetErrors(string propertyName)
		{
			IEnumerable errors;

			PropertyData data;

			// A null name means class-level errors and always goes to the own element; mapped
			// names are redirected to their element and property.
			if (propertyName != null && m_propertyMap != null && m_propertyMap.TryGetValue(propertyName, out data))
				errors = data.Element.GetErrors(data.Name);
			else
				errors = m_setupElement.GetErrors(propertyName);

			return errors;
		}

		/// <summary>
		/// Gets a value that indicates whether the class has validation errors.
		/// </summary>
		public bool HasErrors
		{
			get
			{
				var hasErrors = m_setupElement.HasErrors;

				if (!hasErrors && m_propertyMap != null)
				{
					// Mappings that point at the own element are skipped, because its HasErrors
					// was already read above.
					foreach (var data in m_propertyMap.Values)
					{
						// If the element doesn't equal the setup element then
						// it's a mapped error.
						if (data.Element != m_setupElement && data.Element.HasErrors)
						{
							hasErrors = true;
							break;
						}
					}
				}

				return hasErrors;
			}
		}

		/// <summary>
		/// Occurs when the validation errors have changed for a property or for the 
		/// entire class.
		/// </summary>
		public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged
		{
			add { m_errorsChanged += value; }
			remove { m_errorsChanged -= value; }
		}

		/// <summary>
		/// Raises the <see cref="ErrorsChanged"/> event.
		/// </summary>
		/// <param name="args"></param>
		protected virtual void OnErrorsChanged(DataErrorsChangedEventArgs args)
		{
			var handler = m_errorsChanged;
			if (handler != null)
				handler(this, args);

			// Every error change also reports HasErrors as changed, whether or not its value
			// actually flipped.
			OnPropertyChanged(m_hasErrorsEventArgs);
		}
	
		/// <summary>
		/// Gets a row/column validation error message.
		/// </summary>
		/// <param name="columnName"></param>
		/// <returns></returns>
		public string this[string columnName]
		{
			get
			{
				string message;

				PropertyData data;

				// Unlike GetErrors, a null columnName is passed to TryGetValue here, which throws
				// ArgumentNullException.
				if (m_propertyMap != null && m_propertyMap.TryGetValue(columnName, out data))
					message = data.Element[data.Name];
				else
					message = m_setupElement[columnName];

				return message;
			}
		}

		/// <summary>
		/// Gets a validation error message.
		/// </summary>
		public string Error
		{
			get
			{
				// This only works if there is a single error.
				// See the DataErrorInfo.

				var error = m_setupElement.Error;

				// The first non-empty message wins. Dictionary order decides which mapped element
				// is asked first.
				if (String.IsNullOrEmpty(error) && m_propertyMap != null)
				{
					foreach (var data in m_propertyMap.Values)
					{
						// If the element doesn't equal the setup element then
						// it's a mapped error.
						if (data.Element != m_setupElement)
						{
							error = data.Element.Error;

							if (!String.IsNullOrEmpty(error))
								break;
						}
					}
				}

				return error;
			}
		}

		internal SetupElement Element
		{
			get { return m_setupElement; }
		}

		private sealed class PropertyData
		{
			public PropertyData(string name, SetupElement element)
			{
				this.Name = name;
				this.Element = element;
			}

			public string Name { get; private set; }
			public SetupElement Element { get; private set; }
		}
	}
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Setups.Interfaces;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// A named item of a setup that other elements can refer to by its key (a channel, a constant, a lookup table, ...).
	/// While in use, a resource is registered with its setup under its key; the requirements that name the key are
	/// gathered by the setup and applied to the resource.
	/// </summary>
	public abstract class Resource : SetupElement, IResource
	{
		private const int s_currentVersion = 1;
		private static readonly SmartProperty<string, Resource> s_name;
		private static readonly SmartProperty<bool, Resource> s_isEditable;
		private static readonly PropertyChangedEventArgs s_nameChangedEventArgs = new PropertyChangedEventArgs(nameof(Name));
		private static readonly PropertyChangedEventArgs s_isRequiredOnSystemChangedEventArgs = new PropertyChangedEventArgs(nameof(IsRequiredOnSystem));
		private static readonly PropertyChangedEventArgs s_isEditableChangedEventArgs = new PropertyChangedEventArgs(nameof(IsEditable));

		private readonly bool m_isConstructed;
		private ResourceKey m_key;
		private bool m_isRegistered;
		private bool m_isDuplicate;
		private bool m_isRequiredOnSystem;
		private bool m_isDiagnostic;

		static Resource()
		{
			s_name = CreateProperty(resource => resource.Name, new NameData());
			// A derived resource hears of changes of IsEditable once it is constructed (its own state exists then).
			s_isEditable = CreateHiddenProperty(new SmartPropertyData<Resource, bool>((resource, isEditable) =>
			{
				if (resource.m_isConstructed)
					resource.OnIsEditableChanged(EventArgs.Empty);
			}));
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Resource"/> class.
		/// </summary>
		/// <param name="name">The name of the resource.</param>
		protected Resource(string name)
		{
			s_name.SetValue(this, name ?? string.Empty);
			s_isEditable.SetValue(this, true);
			m_isConstructed = true;
		}

		protected override void Deserialize(BinaryReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));
			if (reader.ReadInt32() > s_currentVersion)
				throw new PersistenceVersionTooNewException(PersistenceVersionTooNew);
			base.Deserialize(reader);
			s_name.Read(this, reader);
		}

		protected override void Serialize(BinaryWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));
			writer.Write(s_currentVersion);
			base.Serialize(writer);
			s_name.Write(this, writer);
		}

		/// <summary>Reads only the data of the base setup element, for data written before the element became a resource.</summary>
		protected void DeserializeBase(BinaryReader reader)
		{
			base.Deserialize(reader);
		}

		#region Name and key

		/// <summary>Gets or sets the name of the resource, which its key carries.</summary>
		public string Name
		{
			get => s_name.GetValue(this);
			set
			{
				if (LockedByParent)
					throw new NotEditableException();
				using (GetUndoToken(Properties.Resources.SetNameUndoToken))
					s_name.SetValue(this, value);
			}
		}

		/// <summary>Gets the key the resource is known by.</summary>
		public ResourceKey Key => m_key ?? (m_key = CreateResourceKey());

		/// <summary>Creates the key of the resource from its current name.</summary>
		protected abstract ResourceKey CreateResourceKey();

		/// <summary>Gets the type of the key of this kind of resource.</summary>
		protected abstract Type ResourceKeyType { get; }

		/// <summary>Gets the name of this kind of resource shown to users.</summary>
		public abstract string TypeName { get; }

		/// <summary>Gets the validation of the name; by default the name must be set and free of special characters.</summary>
		protected virtual ValueValidation<string, Resource> GetNameValidation()
		{
			return NameValueValidation.Default;
		}

		private void OnNameValueChanged()
		{
			if (!m_isConstructed)
				return;
			OnPreviewNameChanged(EventArgs.Empty);
			// The setup files the resource under its key, so it is filed again under the new one.
			var isRegistered = m_isRegistered;
			if (isRegistered)
				Unregister();
			m_key = CreateResourceKey();
			if (isRegistered)
				Register();
			OnNameChanged(EventArgs.Empty);
			OnRaiseNameChanged(EventArgs.Empty);
		}

		/// <summary>Called when the name has changed, before the key follows it.</summary>
		protected virtual void OnPreviewNameChanged(EventArgs e)
		{
		}

		/// <summary>Called when the name has changed, after the key has followed it.</summary>
		protected virtual void OnNameChanged(EventArgs e)
		{
		}

		/// <summary>Raises the change notification of the name.</summary>
		protected virtual void OnRaiseNameChanged(EventArgs e)
		{
			OnPropertyChanged(s_nameChangedEventArgs);
		}

		public override string Uri => ResourceKey.GetUriNamespace(ResourceKeyType) + Setup.NamespaceSeparator + Name;

		internal SetupElement ResolveRelativeUri(string childUri)
		{
			return ResolveChildUri(this, childUri);
		}

		/// <summary>Gets the text describing the resource in lists of resources.</summary>
		public virtual string GetDisplayDescription()
		{
			return IsFixed
				? string.Format(CultureInfo.CurrentCulture, SetupsResources.Resource_SystemDescriptionFormat, Name)
				: Name;
		}

		#endregion

		#region Flags

		/// <summary>Gets a value indicating whether the resource is part of the system and cannot be changed by users.</summary>
		public bool IsFixed => LockedByParent;

		/// <summary>Gets or sets a value indicating whether users may edit the resource.</summary>
		public bool IsEditable
		{
			get => !IsFixed && s_isEditable.GetValue(this);
			set
			{
				using (GetUndoToken(Properties.Resources.UndoToken_SetResourceIsEditable))
					s_isEditable.SetValue(this, value);
			}
		}

		public event EventHandler IsEditableChanged;

		/// <summary>Called when <see cref="IsEditable"/> is about to be reported as changed.</summary>
		protected virtual void OnPreviewIsEditableChanged(EventArgs e)
		{
		}

		protected virtual void OnIsEditableChanged(EventArgs e)
		{
			OnPreviewIsEditableChanged(e);
			IsEditableChanged?.Invoke(this, e);
			OnPropertyChanged(s_isEditableChangedEventArgs);
		}

		/// <summary>Gets or sets a value indicating whether the resource exists only for diagnostics.</summary>
		public bool IsDiagnostic
		{
			get => m_isDiagnostic;
			protected set => m_isDiagnostic = value;
		}

		/// <summary>Gets a value indicating whether the resource is protected.</summary>
		public virtual bool IsProtected => false;

		public event EventHandler IsProtectedChanged;

		/// <summary>Raises <see cref="IsProtectedChanged"/>.</summary>
		protected virtual void OnIsProtectedChanged(EventArgs e)
		{
			IsProtectedChanged?.Invoke(this, e);
		}

		/// <summary>Gets a value indicating whether the resource is hidden from the user: a protected resource the licence does not open.</summary>
		public virtual bool IsHidden => IsProtected && (Setup == null || !Setup.ProtectionCodeMatchesLicense);

		/// <summary>Gets a value indicating whether other elements may consume the resource.</summary>
		public virtual bool IsConsumable => true;

		/// <summary>Gets or sets a value indicating whether the resource has to exist on the system (the logger).</summary>
		public virtual bool IsRequiredOnSystem
		{
			get => m_isRequiredOnSystem;
			protected set
			{
				if (m_isRequiredOnSystem != value)
				{
					m_isRequiredOnSystem = value;
					OnIsRequiredOnSystemChanged(EventArgs.Empty);
				}
			}
		}

		public event EventHandler IsRequiredOnSystemChanged;

		/// <summary>Raises <see cref="IsRequiredOnSystemChanged"/>.</summary>
		protected virtual void OnIsRequiredOnSystemChanged(EventArgs e)
		{
			IsRequiredOnSystemChanged?.Invoke(this, e);
			OnPropertyChanged(s_isRequiredOnSystemChangedEventArgs);
		}

		#endregion

		#region Registration with the setup and requirements

		protected override void OnInitialized()
		{
			base.OnInitialized();
			if (InUse)
				Register();
		}

		protected override void OnUsageChanged(EventArgs e)
		{
			base.OnUsageChanged(e);
			if (InUse)
				Register();
			else
				Unregister();
		}

		private void Register()
		{
			if (!m_isRegistered && Setup != null)
			{
				m_isRegistered = true;
				Setup.AddResource(this);
			}
		}

		private void Unregister()
		{
			if (m_isRegistered)
			{
				m_isRegistered = false;
				Setup?.RemoveResource(this);
			}
		}

		/// <summary>Gets the requirements of the setup that name this resource.</summary>
		protected internal IEnumerable<ResourceRequirement> CollateRequirements()
		{
			return Setup != null && m_isRegistered
				? Setup.GetRequirementsForResource(this).ToList()
				: Enumerable.Empty<ResourceRequirement>();
		}

		internal bool HasNewRequirements { get; private set; }

		/// <summary>Told by the setup when the requirements naming this resource may have changed.</summary>
		internal void RequirementsChanged()
		{
			HasNewRequirements = true;
			OnRequirementsChanged(EventArgs.Empty);
			if (Setup != null && InUse)
				Setup.Revalidate(this);
		}

		/// <summary>Called when the requirements naming this resource may have changed.</summary>
		protected virtual void OnRequirementsChanged(EventArgs e)
		{
		}

		/// <summary>Applies the requirements naming this resource: it is required on the system when any of them asks for it.</summary>
		internal void ApplyRequirements()
		{
			HasNewRequirements = false;
			IsRequiredOnSystem = CollateRequirements().Any(requirement => requirement.IsRequiredOnSystem);
		}

		/// <summary>Sets whether another resource of the setup has the same key.</summary>
		/// <returns>true if the value changed.</returns>
		internal bool UpdateIsDuplicate(bool isDuplicate)
		{
			if (m_isDuplicate == isDuplicate)
				return false;
			m_isDuplicate = isDuplicate;
			MarkAsNeedingValidation();
			return true;
		}

		#endregion

		#region Validation

		protected override void OnValidate()
		{
			base.OnValidate();
			if (!IsEnabled)
				return;

			if (m_isDuplicate)
			{
				AddError(new ValidationResult(this,
					string.Format(CultureInfo.CurrentCulture, Properties.Resources.DuplicateResourceError, ResourceKey.GetTypeDisplayName(ResourceKeyType)),
					ValidationSeverity.Error));
			}

			if (Setup != null && m_isRegistered)
			{
				// Each requirement checks the resource in its own validation (ValidateResource), so a change of the
				// resource has them checked again, as adding or removing it does.
				var requirements = CollateRequirements();
				foreach (var requirement in requirements)
					Setup.Revalidate(requirement);
				var results = OnValidateRequirements(requirements);
				if (results != null && results.Any())
					AddErrors(results.ToList());
			}
		}

		/// <summary>Checks the resource against the requirements naming it.</summary>
		/// <returns>The findings; empty when the requirements are met.</returns>
		protected virtual IEnumerable<ValidationResult> OnValidateRequirements(IEnumerable<ResourceRequirement> resourceRequirements)
		{
			return Enumerable.Empty<ValidationResult>();
		}

		/// <summary>Creates <paramref name="results"/> from <paramref name="baseResults"/> when it does not exist yet, so that results can be added.</summary>
		protected internal static void EnsureValidationResultsInitialized(ref List<ValidationResult> results, IEnumerable<ValidationResult> baseResults)
		{
			if (results == null)
				results = baseResults == null ? new List<ValidationResult>() : new List<ValidationResult>(baseResults);
		}

		/// <summary>
		/// Validates a resource name: it must not be empty and must not contain characters that cannot stand in a file or
		/// a URI.
		/// </summary>
		protected class NameValueValidation : ValueValidation<string, Resource>
		{
			internal static readonly NameValueValidation Default = new NameValueValidation();

			public NameValueValidation()
			{
				AddValidator(new NameValidator());
			}

			private sealed class NameValidator : ValueValidator<string, Resource>
			{
				private static readonly char[] s_invalidCharacters = { '{', '}', '"', '*', '?', '<', '>', '|', '%' };

				public override ValidationResult Validate(Resource parent, string value)
				{
					if (string.IsNullOrEmpty(value))
						return new ValidationResult(parent, Properties.Resources.ResourceNameEmpty, ValidationSeverity.Error);
					if (value.IndexOfAny(s_invalidCharacters) >= 0)
						return new ValidationResult(parent, SetupsResources.Error_ResourceNamesCannotContainInvalidCharacters, ValidationSeverity.Error);
					return null;
				}
			}
		}

		/// <summary>
		/// Keeps and persists the name; its validation is the one the resource gives (<see cref="GetNameValidation"/>).
		/// </summary>
		private sealed class NameData : SmartPropertyData<Resource, string>, ISmartPropertyPersistence<Resource, string>
		{
			private SmartProperty m_property;

			public NameData()
				: base((resource, name) => resource.OnNameValueChanged())
			{
			}

			protected override void OnSetConnectedProperty(SmartProperty smartProperty)
			{
				base.OnSetConnectedProperty(smartProperty);
				m_property = smartProperty;
			}

			protected override void Validate(Resource setupElement, string data)
			{
				setupElement.ClearErrorsForProperty(m_property);
				var validation = setupElement.GetNameValidation();
				if (validation != null)
					setupElement.AddErrorsForProperty(m_property, validation.Validate(setupElement, data));
			}

			void ISmartPropertyPersistence<Resource, string>.Read(SmartProperty<string, Resource> property, Resource parent, BinaryReader reader)
			{
				property.SetValue(parent, reader.ReadString());
			}

			void ISmartPropertyPersistence<Resource, string>.Write(BinaryWriter writer, string data)
			{
				writer.Write(data ?? string.Empty);
			}
		}

		#endregion
	}
}

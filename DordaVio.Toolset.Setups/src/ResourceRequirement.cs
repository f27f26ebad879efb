using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// The need of a setup element for a resource, named by its key. While in use, a requirement is registered with its
	/// setup, which applies it to the resource of that key; its validation reports a missing resource, a resource of the
	/// wrong kind, or one that does not meet the requirement (<see cref="ValidateResource"/>).
	/// </summary>
	public abstract class ResourceRequirement : SetupElement
	{
		private const int s_currentVersion = 1;
		private static readonly SmartProperty<ResourceKey, ResourceRequirement> s_resourceKey;
		private static readonly SmartProperty<bool, ResourceRequirement> s_isRequiredOnSystem;
		private static readonly SmartProperty<bool, ResourceRequirement> s_isEssential;

		private ResourceKey m_registeredKey;

		static ResourceRequirement()
		{
			s_resourceKey = CreateProperty(requirement => requirement.ResourceKey, new KeyData());
			s_isRequiredOnSystem = CreateProperty(requirement => requirement.IsRequiredOnSystem,
				new InternalPersistedBooleanData<ResourceRequirement>((requirement, value) => requirement.OnChanged(EventArgs.Empty)));
			s_isEssential = CreateProperty(requirement => requirement.IsEssential,
				new InternalPersistedBooleanData<ResourceRequirement>((requirement, value) => requirement.OnChanged(EventArgs.Empty)));
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ResourceRequirement"/> class.
		/// </summary>
		/// <param name="usage">Restrictions that always apply to the required resource.</param>
		/// <param name="validation">How the key is validated.</param>
		/// <param name="fixedRequirements">The parts of the requirement users cannot change.</param>
		protected ResourceRequirement(UsageRestrictions usage, KeyValidation validation, FixedRequirements fixedRequirements)
		{
			Usage = usage;
			KeyValidation = validation;
			FixedRequirements = fixedRequirements;
			s_isEssential.SetValue(this, true);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ResourceRequirement"/> class whose key is not validated.
		/// </summary>
		protected ResourceRequirement(UsageRestrictions usage, FixedRequirements fixedRequirements)
			: this(usage, KeyValidation.None, fixedRequirements)
		{
		}

		protected override void Deserialize(BinaryReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));
			if (reader.ReadInt32() > s_currentVersion)
				throw new PersistenceVersionTooNewException(PersistenceVersionTooNew);
			base.Deserialize(reader);
			s_isRequiredOnSystem.Read(this, reader);
			s_isEssential.Read(this, reader);
			s_resourceKey.Read(this, reader);
		}

		protected override void Serialize(BinaryWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));
			writer.Write(s_currentVersion);
			base.Serialize(writer);
			s_isRequiredOnSystem.Write(this, writer);
			s_isEssential.Write(this, writer);
			s_resourceKey.Write(this, writer);
		}

		/// <summary>Gets the restrictions that always apply to the required resource.</summary>
		public UsageRestrictions Usage { get; }

		/// <summary>Gets how the key is validated.</summary>
		public KeyValidation KeyValidation { get; }

		/// <summary>Gets the parts of the requirement users cannot change.</summary>
		public FixedRequirements FixedRequirements { get; }

		/// <summary>Gets a value indicating whether the resource always has to exist on the system, whatever <see cref="IsRequiredOnSystem"/> was set to.</summary>
		protected bool IsAlwaysRequiredOnSystem => (Usage & UsageRestrictions.AlwaysRequiredOnSystem) != 0;

		/// <summary>Gets a value indicating whether the requirement cannot be changed.</summary>
		public bool IsReadOnly => LockedByParent;

		/// <summary>Gets or sets the key of the required resource; null when none is chosen.</summary>
		public ResourceKey ResourceKey
		{
			get => s_resourceKey.GetValue(this);
			set => s_resourceKey.SetValue(this, value);
		}

		/// <summary>Gets or sets a value indicating whether the resource must exist on the system.</summary>
		public bool IsRequiredOnSystem
		{
			get => (Usage & UsageRestrictions.AlwaysRequiredOnSystem) != 0 || s_isRequiredOnSystem.GetValue(this);
			set => s_isRequiredOnSystem.SetValue(this, value);
		}

		/// <summary>Gets or sets a value indicating whether a missing resource is an error (rather than a warning or nothing).</summary>
		public bool IsEssential
		{
			get => (Usage & UsageRestrictions.AlwaysEssential) != 0 || s_isEssential.GetValue(this);
			set => s_isEssential.SetValue(this, value);
		}

		/// <summary>Occurs when the requirement has changed, so that the required resource is told.</summary>
		public event EventHandler Changed;

		/// <summary>Raises <see cref="Changed"/>.</summary>
		protected virtual void OnChanged(EventArgs e)
		{
			Changed?.Invoke(this, e);
		}

		/// <summary>Gets a value indicating whether the resource is of the kind required.</summary>
		protected virtual bool IsOfRequiredType(Resource resource)
		{
			return true;
		}

		/// <summary>Checks the resource against this requirement.</summary>
		/// <returns>The findings; empty when the resource meets the requirement.</returns>
		public virtual IEnumerable<ValidationResult> ValidateResource(Resource resource)
		{
			return Enumerable.Empty<ValidationResult>();
		}

		/// <summary>Gets the message given when the named resource is not of the required kind.</summary>
		protected virtual string GetWrongResourceTypeErrorMessage(Resource resource)
		{
			if (resource == null)
				throw new ArgumentNullException(nameof(resource));
			return string.Format(CultureInfo.CurrentCulture, Properties.Resources.NoResourceDefinedError, GetResourceTypeDisplayName());
		}

		/// <summary>Gets the message given when no resource has the key.</summary>
		protected virtual string GetNoResourceDefinedErrorMessage()
		{
			return string.Format(CultureInfo.CurrentCulture, Properties.Resources.NoResourceDefinedError, GetResourceTypeDisplayName());
		}

		/// <summary>Gets the name of the required kind of resource shown to users.</summary>
		protected virtual string GetResourceTypeDisplayName()
		{
			var key = ResourceKey;
			return key != null ? ResourceKey.GetTypeDisplayName(key.GetType()) : Properties.Resources.UnknownResourceTypeDisplayName;
		}

		/// <summary>Gets the resource the key names, or null.</summary>
		protected Resource ResolveResource()
		{
			var key = ResourceKey;
			return key != null && Setup != null ? Setup.ResolveResource(key) : null;
		}

		protected override void OnValidate()
		{
			base.OnValidate();
			if (!IsEnabled || Setup == null)
				return;

			var key = ResourceKey;
			if (key == null)
			{
				if ((KeyValidation & KeyValidation.ErrorWhenNoKey) != 0)
				{
					AddError(new RequirementValidationResult(this,
						string.Format(CultureInfo.CurrentCulture, Properties.Resources.NoResourceReferencedError, GetResourceTypeDisplayName()),
						nameof(ResourceKey), ValidationSeverity.Error));
				}
				return;
			}

			var resource = Setup.ResolveResource(key);
			if (resource == null)
			{
				if (IsEssential)
					AddError(new RequirementValidationResult(this, GetNoResourceDefinedErrorMessage(), nameof(ResourceKey), ValidationSeverity.Error));
				else if ((KeyValidation & KeyValidation.WarnWhenMissingAndNotEssential) != 0)
					AddError(new RequirementValidationResult(this, GetNoResourceDefinedErrorMessage(), nameof(ResourceKey), ValidationSeverity.Warning));
				return;
			}

			if (!IsOfRequiredType(resource))
			{
				AddError(new RequirementValidationResult(this, GetWrongResourceTypeErrorMessage(resource), nameof(ResourceKey), ValidationSeverity.Error));
			}
			else if (resource.IsHidden && !CanConsumeHiddenResource(resource))
			{
				AddError(new RequirementValidationResult(this,
					string.Format(CultureInfo.CurrentCulture, SetupsResources.Error_HiddenResourceXCannotBeConsumed, key.Name),
					nameof(ResourceKey), ValidationSeverity.Error));
			}
			else if (!resource.IsConsumable)
			{
				AddError(new RequirementValidationResult(this,
					string.Format(CultureInfo.CurrentCulture, SetupsResources.Error_ResourceXCannotBeConsumed, key.Name),
					nameof(ResourceKey), ValidationSeverity.Error));
			}
			else
			{
				var results = ValidateResource(resource);
				if (results != null && results.Any())
					AddErrors(results.ToList());
			}
		}

		private bool CanConsumeHiddenResource(Resource resource)
		{
			var node = GetFirstAncestorOfType<SetupNode>(false);
			return node != null && node.CanConsumeHiddenResource(resource);
		}

		#region Registration with the setup

		protected override void OnInitialized()
		{
			base.OnInitialized();
			UpdateRegistration();
		}

		protected override void OnUsageChanged(EventArgs e)
		{
			base.OnUsageChanged(e);
			UpdateRegistration();
		}

		private void OnResourceKeyChanged()
		{
			UpdateRegistration();
			OnChanged(EventArgs.Empty);
		}

		/// <summary>Keeps the registration with the setup in step with the key and the usage.</summary>
		private void UpdateRegistration()
		{
			var key = InUse && Setup != null ? ResourceKey : null;
			if (ResourceKeyComparer<ResourceKey>.Default.Equals(key, m_registeredKey))
				return;
			if (m_registeredKey != null)
			{
				Setup?.RemoveResourceRequirement(this, m_registeredKey);
				m_registeredKey = null;
			}
			if (key != null)
			{
				m_registeredKey = key;
				Setup.AddResourceRequirement(this);
			}
		}

		#endregion

		/// <summary>
		/// Keeps the key, compared by type and name, and persists it with its type.
		/// </summary>
		private sealed class KeyData : SmartPropertyData<ResourceRequirement, ResourceKey>, ISmartPropertyPersistence<ResourceRequirement, ResourceKey>
		{
			public KeyData()
				: base((requirement, key) => requirement.OnResourceKeyChanged())
			{
			}

			protected override IEqualityComparer<ResourceKey> EqualityComparer => ResourceKeyComparer<ResourceKey>.Default;

			void ISmartPropertyPersistence<ResourceRequirement, ResourceKey>.Read(SmartProperty<ResourceKey, ResourceRequirement> property, ResourceRequirement parent, BinaryReader reader)
			{
				ResourceKey key = null;
				if (reader.ReadBoolean())
				{
					var type = Type.GetType(reader.ReadString(), true);
					key = (ResourceKey)Activator.CreateInstance(type, reader);
				}
				property.SetValue(parent, key);
			}

			void ISmartPropertyPersistence<ResourceRequirement, ResourceKey>.Write(BinaryWriter writer, ResourceKey data)
			{
				writer.Write(data != null);
				if (data != null)
				{
					writer.Write(data.GetType().AssemblyQualifiedName);
					data.Persist(writer);
				}
			}
		}
	}

	/// <summary>
	/// A requirement for a resource of the kind <typeparamref name="TResource"/>.
	/// </summary>
	/// <typeparam name="TResource">The kind of resource required.</typeparam>
	public abstract class ResourceRequirement<TResource> : ResourceRequirement
		where TResource : Resource
	{
		protected ResourceRequirement(UsageRestrictions usage, KeyValidation validation, FixedRequirements fixedRequirements)
			: base(usage, validation, fixedRequirements)
		{
		}

		protected ResourceRequirement(UsageRestrictions usage, FixedRequirements fixedRequirements)
			: base(usage, fixedRequirements)
		{
		}

		/// <summary>Gets the required resource, or null when the key names none of the required kind.</summary>
		public TResource Resource => ResolveResource() as TResource;

		protected override bool IsOfRequiredType(Resource resource)
		{
			return resource is TResource;
		}
	}
}

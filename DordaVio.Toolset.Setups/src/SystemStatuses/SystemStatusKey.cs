using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DordaVio.Toolset.Setups.SystemStatuses
{
	/// <summary>
	/// The key of a system status.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public sealed class SystemStatusKey : ResourceKey
	{
		static SystemStatusKey()
		{
			RegisterTypeDisplayName(typeof(SystemStatusKey), SystemStatusesResources.SystemStatusTypeName);
		}

		public SystemStatusKey(string name)
			: base(name)
		{
		}

		public SystemStatusKey(BinaryReader reader)
			: base(reader)
		{
		}
	}

	/// <summary>
	/// A requirement for a system status.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class SystemStatusRequirement : ResourceRequirement<SystemStatus>
	{
		private string m_state;

		public SystemStatusRequirement(KeyValidation validation, FixedRequirements fixedRequirements)
			: base(UsageRestrictions.None, validation, fixedRequirements)
		{
		}

		/// <summary>Gets or sets the key of the required system status.</summary>
		public SystemStatusKey Key
		{
			get => ResourceKey as SystemStatusKey;
			set => ResourceKey = value;
		}

		/// <summary>Gets or sets the name of a state the system status must have; null for any.</summary>
		public string State
		{
			get => m_state;
			set
			{
				if (m_state != value)
				{
					m_state = value;
					OnChanged(EventArgs.Empty);
					Setup?.Revalidate(this);
				}
			}
		}

		public override IEnumerable<ValidationResult> ValidateResource(Resource resource)
		{
			var status = resource as SystemStatus;
			if (status != null && !string.IsNullOrEmpty(State) && !status.States.Any(state => state.Name == State))
				yield return new ValidationResult(this, string.Format(CultureInfo.CurrentCulture, SystemStatusesResources.StateNotDefined, status.Name, State), ValidationSeverity.Error);
		}

		protected override string GetWrongResourceTypeErrorMessage(Resource resource)
		{
			return string.Format(CultureInfo.CurrentCulture, SystemStatusesResources.ResourceIsNotASystemStatus, resource.Name);
		}

		protected override string GetResourceTypeDisplayName()
		{
			return ResourceKey.GetTypeDisplayName(typeof(SystemStatusKey));
		}
	}
}

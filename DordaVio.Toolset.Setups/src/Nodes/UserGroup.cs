using System;
using System.Globalization;
using System.IO;

namespace DordaVio.Toolset.Setups.Nodes
{
	/// <summary>
	/// A group of users of a locked setup, with its access level: the lower the level, the more the group may do.
	/// The levels <see cref="MostPrivilegedLevel"/> and <see cref="LeastPrivilegedLevel"/> are the built-in groups.
	/// </summary>
	public class UserGroup : Resource
	{
		private const int s_currentVersion = 1;
		private static readonly SmartProperty<int, UserGroup> s_level =
			CreateProperty(group => group.Level, new InternalPersistedIntegerData<UserGroup>((group, level) => group.OnLevelChanged(EventArgs.Empty)));

		/// <summary>The access level of the most privileged users (the setup's master).</summary>
		public const int MostPrivilegedLevel = 0;

		/// <summary>The access level of the least privileged users.</summary>
		public const int LeastPrivilegedLevel = int.MaxValue;

		/// <summary>Gets the library category of user groups.</summary>
		public static Guid LibraryCategory { get; } = new Guid("{8E3D5F4A-1C27-4B6E-9F08-3A5C2D7E1B94}");

		public UserGroup()
			: this(MostPrivilegedLevel + 1, string.Empty)
		{
		}

		public UserGroup(int level, string name)
			: base(name)
		{
			s_level.SetValue(this, level);
		}

		protected override void Deserialize(BinaryReader reader)
		{
			if (reader.ReadInt32() > s_currentVersion)
				throw new PersistenceVersionTooNewException(PersistenceVersionTooNew);
			base.Deserialize(reader);
			s_level.Read(this, reader);
		}

		protected override void Serialize(BinaryWriter writer)
		{
			writer.Write(s_currentVersion);
			base.Serialize(writer);
			s_level.Write(this, writer);
		}

		/// <summary>Gets or sets the access level of the group.</summary>
		public int Level
		{
			get => s_level.GetValue(this);
			set
			{
				if (LockedByParent)
					throw new NotEditableException();
				s_level.SetValue(this, value);
			}
		}

		public event EventHandler LevelChanged;

		public event EventHandler NameChanged;

		private void OnLevelChanged(EventArgs e)
		{
			LevelChanged?.Invoke(this, e);
		}

		protected override void OnNameChanged(EventArgs e)
		{
			base.OnNameChanged(e);
			NameChanged?.Invoke(this, e);
		}

		public override string TypeName => SetupsResources.UserGroupTypeName;

		protected override ResourceKey CreateResourceKey() => new UserGroupKey(Name);

		protected override Type ResourceKeyType => typeof(UserGroupKey);

		protected override ValueValidation<string, Resource> GetNameValidation() => UserGroupNameValidation.Instance;

		protected override void OnValidate()
		{
			base.OnValidate();
			var level = Level;
			if (level <= MostPrivilegedLevel || level == LeastPrivilegedLevel)
			{
				AddErrorForProperty(s_level, new ValidationResult(this,
					string.Format(CultureInfo.CurrentCulture, SetupsResources.Error_UserGroupLevelOutOfRange, level), ValidationSeverity.Error));
			}
		}

		/// <summary>A group name must be set and must not be the name of a built-in group.</summary>
		private sealed class UserGroupNameValidation : ValueValidation<string, Resource>
		{
			internal static readonly UserGroupNameValidation Instance = new UserGroupNameValidation();

			private UserGroupNameValidation()
			{
				AddValidator(new NameValidator());
			}

			private sealed class NameValidator : ValueValidator<string, Resource>
			{
				public override ValidationResult Validate(Resource parent, string value)
				{
					if (string.IsNullOrEmpty(value))
						return new ValidationResult(parent, SetupsResources.Error_UserGroupNameIsEmpty, ValidationSeverity.Error);
					if (value == SetupsResources.MostPrivilegedGroupName || value == SetupsResources.LeastPrivilegedGroupName)
						return new ValidationResult(parent, string.Format(CultureInfo.CurrentCulture, SetupsResources.Error_UserGroupNameIsReserved, value), ValidationSeverity.Error);
					return null;
				}
			}
		}
	}

	/// <summary>
	/// The factory of user groups: besides the factory work it imports a group together with its level's settings of
	/// the user level options.
	/// </summary>
	/// <typeparam name="TUserGroup">The type of group created.</typeparam>
	internal abstract class UserGroupFactory<TUserGroup> : SetupElementFactory<UserGroup>
		where TUserGroup : UserGroup
	{
		protected sealed override bool CanCreate(Type type)
		{
			return type == typeof(TUserGroup);
		}

		/// <summary>Reads a group and the settings of the options that it was exported with.</summary>
		public static UserGroup Import(BinaryReader reader, System.Collections.Generic.IEnumerable<SetupNodeUserLevelOptions> allOptions)
		{
			if (allOptions == null)
				throw new ArgumentNullException(nameof(allOptions));
			var group = Import(reader);
			var count = reader.ReadInt32();
			for (var i = 0; i < count; i++)
			{
				var identifier = reader.ReadGuid();
				SetupNodeUserLevelOptions options = null;
				foreach (var candidate in allOptions)
				{
					if (candidate.Identifier == identifier)
						options = candidate;
				}
				if (options == null)
					throw new IOException(Properties.Resources.PersistenceWrongMetadata);
				options.Import(reader, group.Level);
			}
			return group;
		}
	}
}

using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Xceed.Wpf.Toolkit;

namespace DordaVio.Toolset.Setups.Leds
{
	/// <summary>
	/// Represents a collection of <see cref="LedConfiguration"/>
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class LedConfigurationCollection : TypedSetupElementCollection<LedConfiguration, LedConfigurationNode>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="LedConfigurationCollection"/> class.
		/// </summary>
		internal LedConfigurationCollection()
			: base(true)
		{
		}

		/// <summary>
		/// Adds the configuration.
		/// </summary>
		/// <param name="clusterName">Name of the cluster.</param>
		/// <param name="reader">The reader.</param>
		internal void AddConfiguration(string clusterName, BinaryReader reader)
		{
			var config = new LedConfiguration(clusterName, reader);
			AddItem(config);
		}

		/// <summary>
		/// Adds the configuration.
		/// </summary>
		/// <param name="configuration">The configuration.</param>
		public void AddConfiguration(LedConfiguration configuration)
		{
			AddItem(configuration);
		}

		/// <summary>
		/// Removes the configuration.
		/// </summary>
		/// <param name="configuration">The configuration.</param>
		public void RemoveConfiguration(LedConfiguration configuration)
		{
			RemoveItem(configuration);
		}

		/// <summary>
		/// Imports a sequence of pattern configurations.
		/// </summary>
		/// <param name="readers">The readers that deliver the serialized data.</param>
		[SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "reader")]
		public void Import(IEnumerable<BinaryReader> readers)
		{
			// An empty sequence is rejected with ArgumentNullException just like null.
			if (readers == null || !readers.Any())
			{
				throw new System.ArgumentNullException("readers");
			}

			if (IsReadOnly)
			{
				throw new NotEditableException();
			}

			var wasTooNew = false;

			var configs = new List<LedConfiguration>();
			// All readers are imported under a single undo token, so the whole import undoes as
			// one step.
			using (UndoRedoToken token = GetUndoToken(LedsResources.UndoToken_ImportLedConfigurations))
			{
				foreach (var reader in readers)
				{
					try
					{
						configs.Add(SetupElementFactory<LedConfiguration>.Import(reader));
					}
					catch (IOException ex)
					{
						// A too-new file is recognised only by its exception message text and is
						// then skipped. Any other IOException propagates, and nothing read so far
						// is added.
						if (ex.Message == Properties.Resources.PersistenceVersionTooNew)
						{
							wasTooNew = true;
						}
						else
						{
							throw;
						}
					}
				}

				// AddItemRange runs only when at least one configuration was imported.
				if (configs.Any())
				{
					AddItemRange(configs);
				}
			}

			// The warning appears once, after the undo token is closed, however many files were
			// too new.
			if (wasTooNew)
			{
				MessageBox.Show(
                    MetadataSpecificApp.Current.MainWindowHandle,
					string.Format(
						CultureInfo.CurrentCulture,
						Properties.Resources.ErrorPersistenceVersionTooNewPlural,
						LedsResources.LedConfigurationTypeNamePlural),
					ApplicationDetails.ApplicationName,
					System.Windows.MessageBoxButton.OK,
					System.Windows.MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Returns the name of the setup element.
		/// </summary>
		/// <param name="item">Setup element to get the name of.</param>
		/// <returns>The name of the element.</returns>
		[SuppressMessage(
			"Microsoft.Design",
			"CA1062:Validate arguments of public methods",
			MessageId = "0")]
		protected override string GetChildName(LedConfiguration item)
		{
			return item.Name;
		}

		/// <summary>
		/// Returns the persistence type of the specified element.
		/// </summary>
		/// <param name="item">Element to return the persistence type of.</param>
		/// <returns>The persistence type of the element.</returns>
		[SuppressMessage(
			"Microsoft.Design",
			"CA1062:Validate arguments of public methods",
			MessageId = "0",
			Justification = "This method will be called a lot during serialization")]
		protected override System.Guid GetPersistenceType(LedConfiguration item)
		{
			// The persistence type is the cluster category, which is Guid.Empty before the cluster
			// is resolved.
			return item.ClusterCategory;
		}

		/// <summary>
		/// Called when a new concrete setup element instance is needed during deserialization.
		/// </summary>
		/// <param name="type">The type of the element to instantiate.</param>
		/// <returns>An instance of the specific setup element.</returns>
		protected override LedConfiguration CreateItem(System.Guid type)
		{
			return SetupElementFactory<LedConfiguration>.Create(type);
		}
	}
}

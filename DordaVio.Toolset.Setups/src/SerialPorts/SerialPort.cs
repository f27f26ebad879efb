namespace DordaVio.Toolset.Setups.SerialPorts
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Threading;

	/// <summary>
	///		Represents a serial port that can be used for custom messages.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class SerialPort : Resource
	{
		/// <summary>
		/// Written before the base data. Version 1 stores nothing beyond the base.
		/// </summary>
		private const int s_currentVersion = 1;

		private EventHandler m_nameChanged;

		internal SerialPort(string defaultName, SerialPortDataDirection direction) : base(defaultName)
		{
			// A null or an empty default name both throw ArgumentNullException.
			if (string.IsNullOrEmpty(defaultName))
			{
				throw new ArgumentNullException("defaultName");
			}

			Direction = direction;
			DefaultName = defaultName;
		}

		/// <summary>
		///		Deserializes data in the specified reader.
		/// </summary>
		/// <param name="reader">The reader.</param>
		/// <exception cref="IOException">The reader contains too new a version.</exception>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		protected override void Deserialize(BinaryReader reader)
		{
			int version = reader.ReadInt32();
			if (version > s_currentVersion)
			{
				throw new IOException(SetupElement.PersistenceVersionTooNew);
			}

			base.Deserialize(reader);
		}

		/// <summary>
		///		Serializes the value of this instance to the specified writer.
		/// </summary>
		/// <param name="writer">The writer.</param>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		protected override void Serialize(BinaryWriter writer)
		{
			writer.Write(s_currentVersion);
			base.Serialize(writer);
		}

		/// <summary>
		///		Gets the data direction of the serial port.
		/// </summary>
		public SerialPortDataDirection Direction { get; private set; }

		/// <summary>
		///		Gets the default name of the serial port.
		/// </summary>
		public string DefaultName { get; private set; }

		/// <summary>
		///		Gets or sets the name of the serial port.
		/// </summary>
		/// <exception cref="NotEditableException">The setter was called on a locked serial port.</exception>
		public string Name
		{
			get
			{
				return base.Name;
			}
			set
			{
				if (IsEditable)
				{
					base.Name = value;
				}
				else
				{
					throw new NotEditableException();
				}
			}
		}

		/// <summary>
		///		Occurs when the <see cref="Name"/> changes.
		/// </summary>
		public event EventHandler NameChanged
		{
			add
			{
				// Lock-free add that retries until the CompareExchange sees no concurrent change.
				EventHandler nameChanged = m_nameChanged;
				EventHandler prior;
				do
				{
					prior = nameChanged;
					EventHandler comb = (EventHandler)Delegate.Combine(prior, value);
					nameChanged = Interlocked.CompareExchange(ref m_nameChanged, comb, prior);
				}
				while (nameChanged != prior);
			}

			remove
			{
				EventHandler nameChanged = m_nameChanged;
				EventHandler prior;
				do
				{
					prior = nameChanged;
					EventHandler comb = (EventHandler)Delegate.Remove(prior, value);
					nameChanged = Interlocked.CompareExchange(ref m_nameChanged, comb, prior);
				}
				while (nameChanged != prior);
			}
		}

		/// <summary>
		///		Raises the <see cref="Resource.NameChanged"/> event.
		/// </summary>
		/// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
		protected override void OnNameChanged(EventArgs e)
		{
			// Base subscribers are notified before subscribers of this class's NameChanged.
			base.OnNameChanged(e);
			if (m_nameChanged != null)
			{
				m_nameChanged(this, e);
			}
		}

		/// <summary>
		///		Gets a value indicating whether this instance is protected, i.e., cannot be edited by the user.
		/// </summary>
		/// <value><see langword="true"/> if this instance is protected; otherwise, <see langword="false"/>.</value>
		public sealed override bool IsProtected
		{
			get
			{
				// Sealed as false, so no derived port can become protected.
				return false;
			}
		}

		/// <summary>
		///		Gets the name of the type.
		/// </summary>
		public override string TypeName
		{
			get
			{
				return SerialPortsResources.SerialPortTypeName;
			}
		}

		/// <summary>
		///		Creates a resource key for this resource.
		/// </summary>
		protected override ResourceKey CreateResourceKey()
		{
			// The key is built from the current Name, so a rename yields a different key.
			return new SerialPortKey(Name);
		}

		/// <summary>
		///		Allows derived classes to validate resource requirements.
		/// </summary>
		/// <param name="resourceRequirements">All requirements referring to this resource.</param>
		protected override IEnumerable<ValidationResult> OnValidateRequirements(IEnumerable<ResourceRequirement> resourceRequirements)
		{
			List<ValidationResult> offendingElements = null;
			IEnumerable<ValidationResult> validationResults = base.OnValidateRequirements(resourceRequirements);

			// Exclusivity is counted per owning element. One element may hold several requirements
			// on this port without conflict.
			HashSet<SetupElement> elementsRequiringExclusivity = new HashSet<SetupElement>();
			IList<SerialPortRequirement> usages = (from serialPortRequirement in resourceRequirements.OfType<SerialPortRequirement>() select serialPortRequirement).ToList();
			foreach (SerialPortRequirement inputRequirement in usages)
			{
				if (inputRequirement.IsExclusive)
				{
					elementsRequiringExclusivity.Add(inputRequirement.Parent);
				}
			}

			if (elementsRequiringExclusivity.Any())
			{
				// A conflict exists when two elements demand exclusivity, or one does while any
				// other element uses the port. For example, if A is exclusive and B is not, every
				// usage gets an error, A's included.
				if (elementsRequiringExclusivity.Count > 1 || usages.Any(inputRequirement => inputRequirement.Parent != elementsRequiringExclusivity.First()))
				{
					// Base results are copied into the list before conflict errors are appended.
					EnsureValidationResultsInitialized(ref offendingElements, validationResults);
					foreach (SerialPortRequirement requirement in usages)
					{
						offendingElements.Add(new ValidationResult(requirement.Parent, string.Format(CultureInfo.CurrentCulture, SerialPortsResources.ExclusiveNotPossibleWithMultipleUsage, Name), ValidationSeverity.Error));
					}
				}
			}

			// Checks that span the UART's receiver and transmitter are delegated to the parent
			// Uart.
			IEnumerable<ValidationResult> moreValidationResults = ((Uart)Parent).ValidateSerialPortRequirements(this);
			if (moreValidationResults != null)
			{
				if (offendingElements != null)
				{
					offendingElements.AddRange(moreValidationResults);
					return offendingElements;
				}

				if (validationResults != null)
				{
					List<ValidationResult> allValidationResults = new List<ValidationResult>(validationResults);
					allValidationResults.AddRange(moreValidationResults);
					return allValidationResults;
				}

				// The UART results are returned unwrapped only when neither list exists.
				return moreValidationResults;
			}

			// Null when neither the base check nor the exclusivity check found anything.
			return offendingElements ?? validationResults;
		}

		/// <summary>
		///		Gets all requirements.
		/// </summary>
		internal IEnumerable<SerialPortRequirement> Requirements
		{
			get
			{
				return CollateRequirements().OfType<SerialPortRequirement>();
			}
		}

		/// <summary>
		///		Gets the type of the resource key.
		/// </summary>
		protected override Type ResourceKeyType
		{
			get
			{
				return typeof(SerialPortKey);
			}
		}

		/// <summary>
		///		Raises the <see cref="SetupElement.RequirementsChanged"/> event.
		/// </summary>
		/// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
		protected override void OnRequirementsChanged(EventArgs e)
		{
			base.OnRequirementsChanged(e);
			Uart uart = Parent as Uart;
			if (uart != null)
			{
				// A requirement change on one direction can change the other direction's validity,
				// so the sibling port is revalidated and this one skipped.
				SerialPort receiver = uart.Receiver;
				if (receiver != null && this != receiver)
				{
					Setup.Revalidate(receiver);
				}

				SerialPort transmitter = uart.Transmitter;
				if (transmitter != null && this != transmitter)
				{
					Setup.Revalidate(transmitter);
				}
			}
		}
	}
}

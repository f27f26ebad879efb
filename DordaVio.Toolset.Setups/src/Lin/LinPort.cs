using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Globalization;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.Lin
{
    /// <summary>
    /// Abstract LIN port object.
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
    public abstract class LinPort : Resource
    {
        /// <summary>
        /// Written before the base data. Files with a higher version are refused in Deserialize, so
        /// raise this whenever the Serialize layout changes.
        /// </summary>
        private const int s_currentVersion = 1;
        /// <summary>
        /// A baud rate of zero marks the port as unused.
        /// </summary>
        private const int s_baudRateOff = 0;

        /// <summary>
        /// Initializes a new instance of the <see cref="LinPort"/> class.
        /// </summary>
        /// <param name="name">Name of the port</param>
        /// <param name="description">Description of the physical connector(s)</param>
        /// <param name="minRate">Minimum baud rate of the port</param>
        /// <param name="maxRate">Maximum baud rate of the port</param>
        protected LinPort( string name, string description, int minRate, int maxRate )
            : base( name )
        {
            // An empty name is rejected the same way as null.
            if( string.IsNullOrEmpty( name ) )
            {
                throw new ArgumentNullException( "name" );
            }

            if (string.IsNullOrEmpty(description))
            {
                throw new ArgumentNullException("description");
            }

            // Rates must be positive and maxRate strictly above minRate. For example, 1000 and
            // 20000 is accepted, but 1000 and 1000 throws.
            if (minRate <= 0)
            {
                throw new ArgumentOutOfRangeException("minRate", "minRate must be greater than zero");
            }

            if (maxRate <= minRate)
            {
                throw new ArgumentOutOfRangeException("maxRate", "maxRate is less than or equal to minRate");
            }

            // DefaultName keeps the name given here, even after Name is changed.
            DefaultName = name;
            PhysicalConnectorDescription = description;
            MinimumBaudRate = minRate;
            MaximumBaudRate = maxRate;
        }

        /// <summary>
        /// Reads the specified binary reader.
        /// </summary>
        /// <param name="reader">Binary reader</param>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        protected override void Deserialize( BinaryReader reader )
        {
            // The version is read before the base data, in the same order Serialize writes it.
            var version = reader.ReadInt32();
            if( version > s_currentVersion )
            {
                // Callers can match this message to skip an item that is too new instead of
                // failing.
                throw new IOException( PersistenceVersionTooNew );
            }

            base.Deserialize( reader );
        }

        /// <summary>
        /// Writes the specified binary writer.
        /// </summary>
        /// <param name="writer">Binary writer</param>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        protected override void Serialize( BinaryWriter writer )
        {
            writer.Write( s_currentVersion );
            base.Serialize( writer );
        }

        /// <summary>
        /// Gets the default name of the LIN port.
        /// </summary>
        public string DefaultName { get; private set; }

        /// <summary>
        /// Gets or sets the name of the LIN port.
        /// </summary>
        /// <exception cref="NotEditableException">The object is read-only</exception>
        public new string Name
        {
            get
            {
                return base.Name;
            }

            set
            {
                if( !IsEditable )
                {
                    throw new NotEditableException();
                }

                base.Name = value;
            }
        }

        /// <summary>
        /// Hides the base event. OnNameChanged raises it after the base, so subscribers on either
        /// event hear every rename.
        /// </summary>
        public new event EventHandler NameChanged;

        /// <summary>
        /// Raises the <see cref="Resource.NameChanged"/> event
        /// </summary>
        /// <param name="e">The event data</param>
        protected override void OnNameChanged( EventArgs e )
        {
            base.OnNameChanged( e );
            // Copied to a local so that an unsubscribe between the check and the call cannot cause
            // a null call.
            var handler = NameChanged;
            if( handler != null )
            {
                handler( this, e );
            }
        }

        /// <summary>
        /// Gets the description of the physical connector(s) used to communicate with other devices.
        /// </summary>
        public string PhysicalConnectorDescription { get; private set; }

        /// <summary>
        /// Gets the minimum baud rate of the LIN port.
        /// </summary>
        public int MinimumBaudRate { get; private set; }

        /// <summary>
        /// Gets the maximum baud rate of the LIN port.
        /// </summary>
        public int MaximumBaudRate { get; private set; }

        /// <summary>
        /// Gets the programmed baud rate of the LIN port.
        /// </summary>
        public int BaudRate { get; private set; }

        /// <summary>
        /// Gets the programmed port mode of the LIN port.
        /// </summary>
        public LinPortMode Mode { get; private set; }

        /// <summary>
        /// When implemented by the derived class, returns a value indicating whether the object is considered read-only by the
        /// node or resource that owns it.
        /// </summary>
        public sealed override bool IsProtected
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the name of the type for display in the user interface.
        /// </summary>
        public override string TypeName
        {
            get
            {
                return LinResources.LINPortTypeName;
            }
        }

        /// <summary>
        /// Gets the type of the resource key associated with the resource.
        /// </summary>
        protected override Type ResourceKeyType
        {
            get
            {
                return typeof(LinPortKey);
            }
        }

        /// <summary>
        /// When overridden in a derived class, creates a new concrete <see cref="ResourceKey"/> for this resource. This method is
        /// only called by the base class a single time and the object is cached. The object returned must always return the same hash.
        /// </summary>
        /// <returns>Resource key corresponding to this type of resource</returns>
        protected override ResourceKey CreateResourceKey()
        {
            // The key uses the current Name; OnValidateRequirements matches requirements to this
            // port by that name.
            return new LinPortKey(Name);
        }

        /// <summary>
        /// When implemented by the derived class, validates a collection of requirements requested of a resource.
        /// </summary>
        /// <param name="resourceRequirements">Collection of requirements against the resource</param>
        /// <returns>Collection of validation errors encountered</returns>
        protected override IEnumerable<ValidationResult> OnValidateRequirements(IEnumerable<ResourceRequirement> resourceRequirements)
        {
            List<ValidationResult> results = null;
            var baseErrors = base.OnValidateRequirements(resourceRequirements);

            // Only requirements named for this port and required on the system count. The query is
            // deferred and runs again for Count and for First.
            var matchingPorts = from requirement in resourceRequirements.OfType<LinPortRequirement>()
                                where requirement.Key.Name == Name && requirement.IsRequiredOnSystem
                                select requirement;
            int requirementCount = matchingPorts.Count();
            // With two or more matching requirements, an error is added and BaudRate and Mode keep
            // their previous values.
            if (requirementCount > 1)
            {
                EnsureValidationResultsInitialized(ref results, baseErrors);
                results.Add( new ValidationResult( this, string.Format( CultureInfo.CurrentCulture, LinResources.InvalidMultipleRequirements, Name ) ) );
            }
            else if (requirementCount == 1)
            {
                //the requirement matches the name...the only question now is whether to use the supplied parameters
                var linReqirement = matchingPorts.First();
                var desiredBaudRate = linReqirement.BaudRate;

                // The range is inclusive. For example, with limits 1000 to 20000, 20000 is
                // accepted and 20001 is an error that leaves BaudRate and Mode unchanged.
                if (desiredBaudRate < MinimumBaudRate || desiredBaudRate > MaximumBaudRate)
                {
                    EnsureValidationResultsInitialized(ref results, baseErrors);
                    results.Add(new ValidationResult(this, string.Format(CultureInfo.CurrentCulture, LinResources.InvalidBaudRate, Name, MinimumBaudRate, MaximumBaudRate)));
                }
                else
                {
                    // Validation also sets the port's baud rate and mode, so they only reflect the
                    // requirements after this runs.
                    BaudRate = desiredBaudRate;
                    Mode = linReqirement.Mode;
                }
            }
            else 
            {
                // With no requirement, the port is switched off.
                BaudRate = s_baudRateOff;
                Mode = LinPortMode.Master; //if it isn't used, then it doesn't matter what mode it is.
            }
            
            // The results list is only created when this port adds an error; otherwise the base
            // errors are returned as they are.
            return results ?? baseErrors;
        }
    }
}

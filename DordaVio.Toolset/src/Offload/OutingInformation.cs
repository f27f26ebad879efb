using System;

using DordaVio.DataAccess;

namespace DordaVio.Toolset.Offload {
    /// <summary>
    ///     Describes offload-relevant information about an outing on a PDS.
    /// </summary>
    public sealed class OutingInformation {
        #region properties
        /// <summary>
        ///     Gets or sets the code name for the type of device that created this outing.
        /// </summary>
        /// <value>
        ///     The code name for the type of device that created this outing.
        /// </value>
        /// <seealso cref="PdsOutingInformation.DeviceCategory"/>
        public string DeviceCategory {
            // Not copied by ToPdsOutingInformation or CreateFromPdsOutingInformation, so a value
            // set here does not survive a round trip through PdsOutingInformation.
            get;
            set;
        }

        /// <summary>
        ///     Gets or sets the number of the 'fast' section that should be offloaded.
        /// </summary>
        /// <value>
        ///     The number of the 'fast' section that should be offloaded.
        /// </value>
        /// <seealso cref="PdsOutingInformation.FastSectionNumber"/>
        public int FastSectionNumber { get; private set; }

        /// <summary>
        ///     Gets or sets the number of the first section offloaded for this outing.
        /// </summary>
        /// <value>
        ///     The number of the first section offloaded for this outing.
        /// </value>
        /// <seealso cref="PdsOutingInformation.FirstSectionNumber"/>
        public int FirstSectionNumber { get; private set; }

        /// <summary>
        ///     Gets or sets the unique ID for this outing.
        /// </summary>
        /// <value>
        ///     The unique ID for this outing.
        /// </value>
        /// <seealso cref="PdsOutingInformation.ID"/>
        public string Id {
            // Copied to and from PdsOutingInformation.ID, so an outing keeps the same ID through
            // either conversion.
            get;
            set;
        }

        /// <summary>
        ///     Gets or sets a value indicating whether this is an outing used to record data sent back from a test
        ///     vehicle, or an outing recorded on a test vehicle sent for analysis.
        /// </summary>
        /// <value>
        ///     Set to <c>true</c> if this is an outing used to record data sent back from a test vehicle; otherwise,
        ///     <c>false</c> to indicate data recorded on a test vehicle sent for analysis.
        /// </value>
        /// <seealso cref="PdsOutingInformation.IsTelemetryOuting"/>
        public bool IsTelemetryOuting {
            // Not copied by either conversion method, so this flag does not survive a round trip
            // through PdsOutingInformation.
            get;
            set;
        }

        /// <summary>
        ///     Gets or sets a value indicating whether this is a remote offload.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this is a remote offload; otherwise, <c>false</c>.
        /// </value>
        public bool IsRemoteOffload {
            // Not copied by either conversion method, so this flag does not survive a round trip
            // through PdsOutingInformation.
            get;
            set;
        }

        /// <summary>
        ///     Gets or sets the final section offloaded for this outing.
        /// </summary>
        /// <value>
        ///     The final section offloaded for this outing.
        /// </value>
        /// <seealso cref="PdsOutingInformation.LastSectionNumber"/>
        public int LastSectionNumber { get; private set; }

        /// <summary>
        ///     Gets or sets the location.
        /// </summary>
        /// <value>
        ///     The location.
        /// </value>
        /// <seealso cref="PdsOutingInformation.Location"/>
        public string Location {
            // Copied unchanged in both directions; a null value passes through as null.
            get;
            set;
        }

        /// <summary>
        ///     Gets or sets a detailed description of the outing.
        /// </summary>
        /// <value>
        ///     A detailed description of the outing.
        /// </value>
        /// <seealso cref="PdsOutingInformation.LongComment"/>
        public string LongComment {
            // Copied unchanged in both directions; a null value passes through as null.
            get;
            set;
        }

        /// <summary>
        ///     Gets or sets the name of the outing.
        /// </summary>
        /// <value>
        ///     The name of the outing.
        /// </value>
        /// <seealso cref="PdsOutingInformation.Name"/>
        public string Name {
            // Copied unchanged in both directions; a null value passes through as null.
            get;
            set;
        }

        /// <summary>
        ///     Gets or sets the in-device or in-file creation time of the outing.
        /// </summary>
        /// <value>
        ///     The outing's creation time.
        /// </value>
        /// <seealso cref="PdsOutingInformation.OutingCreationTime"/>
        public DateTime OutingCreationTime {
            // CreateFromPdsOutingInformation copies the value as it is, but ToPdsOutingInformation
            // passes it to SetCreationTime together with a time-zone flag. The caller must
            // therefore pass the flag that matches how this value was produced, or the stored time
            // will be shifted.
            get;
            set;
        }

        /// <summary>
        ///     Gets or sets the sequential number identifying this outing.
        /// </summary>
        /// <value>
        ///     The sequential number identifying this outing.
        /// </value>
        /// <remarks>
        ///     Within the system, this is an <see cref="int"/>. Some dataloggers use a a <see cref="short"/> to identify
        ///     the outing number, which should be exposed in their API as an Int16 type. While technically another
        ///     datalogger wouldn't be limited to a short for outing numbers a cast/conversion wouldn't be lossy, however
        ///     unlikely such an API would use a lower range datatype it is theoretically possible. Such a datalogger
        ///     could break the conversion if it were to expose have > 32767 outings, and it uses a 32-bit int type in
        ///     its API.
        /// 
        ///     Enforcing the mapping requirement is better as it adds additional run-time type checking to help a person
        ///     working with the API to make sure they are using the API properly.
        /// </remarks>
        /// <seealso cref="PdsOutingInformation.OutingNumber"/>
        public int OutingNumber {
            // Copied as an int in both directions; any narrowing to a smaller type happens on the
            // PdsOutingInformation side.
            get;
            set;
        }

        /// <summary>
        ///     Gets or sets the number of the session to which this outing belongs.
        /// </summary>
        /// <value>
        ///     The number of the session to which this outing belongs.
        /// </value>
        /// <remarks>
        ///     Within the system, this is an <see cref="int"/>. Some dataloggers use a a <see cref="short"/> to identify
        ///     the outing number, which should be exposed in their API as an Int16 type. While technically another
        ///     datalogger wouldn't be limited to a short for session numbers a cast/conversion wouldn't be lossy,
        ///     however unlikely such an API would use a lower range datatype it is theoretically possible. Such a
        ///     datalogger could break the conversion if it were to expose have > 32767 sessions, and it uses a 32-bit
        ///     int type in its API.
        /// 
        ///     Enforcing the mapping requirement is better as it adds additional run-time type checking to help a person
        ///     working with the API to make sure they are using the API properly.
        /// </remarks>
        /// <seealso cref="PdsOutingInformation.SessionNumber"/>
        public int SessionNumber {
            // Copied as an int in both directions; any narrowing to a smaller type happens on the
            // PdsOutingInformation side.
            get;
            set;
        }

        /// <summary>
        ///     Gets or sets a brief description of the outing.
        /// </summary>
        /// <value>
        ///     A brief description of the outing.
        /// </value>
        /// <seealso cref="PdsOutingInformation.ShortComment"/>
        public string ShortComment {
            // Copied unchanged in both directions; a null value passes through as null.
            get;
            set;
        }

        /// <summary>
        ///     Gets or sets a value indicating whether this is a static test.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this is a static test; otherwise, <c>false</c>.
        /// </value>
        /// <seealso cref="PdsOutingInformation.StaticTest"/>
        public bool StaticTest {
            // Copied unchanged in both directions.
            get;
            set;
        }

        /// <summary>
        ///     Gets or sets the test vehicle details.
        /// </summary>
        /// <value>
        ///     The test vehicle details.
        /// </value>
        /// <seealso cref="PdsOutingInformation.SystemDetails"/>
        public string SystemDetails {
            // Copied unchanged in both directions; a null value passes through as null.
            get;
            set;
        }

        /// <summary>
        ///     Gets or sets additional user comments about the outing.
        /// </summary>
        /// <value>
        ///     Additional user comments about the outing.
        /// </value>
        /// <seealso cref="PdsOutingInformation.UserComment"/>
        public string UserComment {
            // Copied unchanged in both directions; a null value passes through as null.
            get;
            set;
        }
        #endregion properties

        #region methods
        /// <summary>
        ///     Converts this instance to a <see cref="PdsOutingInformation"/> representation.
        /// </summary>
        /// <param name="isCreationTimeInUtc">
        ///     <c>true</c> to indicate that the outing creation time has the UTC timezone; <c>false</c> to indicate the
        ///     local time zone. Ignored when when creating an output file, since files must always be in UTC.
        /// </param>
        /// <returns>
        ///     A <see cref="PdsOutingInformation"/> object initialized from this <see cref="OutingInformation"/> object.
        /// </returns>
        /// <remarks>
        ///     <para>
        ///     The time zone specified with <paramref name="isCreationTimeInUtc"/> is used to identify how the intended
        ///     <see cref="OutingCreationTime"/> should be interpreted. The actual time is stored in UTC regardless of
        ///     the supplied time zone setting.
        ///     </para>
        /// </remarks>
        public PdsOutingInformation ToPdsOutingInformation(bool isCreationTimeInUtc) {
            // I make heavy use of the object initializer syntax. Some of the analysis tools can't handle basic
            // property assignments in object initializers (since it is just syntax sugar) properly.
            PdsOutingInformation result = new PdsOutingInformation {
                ID = Id,
                Location = Location,
                LongComment = LongComment,
                Name = Name,
                OutingNumber = OutingNumber,
                SessionNumber = SessionNumber,
                ShortComment = ShortComment,
                StaticTest = StaticTest,
                SystemDetails = SystemDetails,
                UserComment = UserComment
            };
            // The creation time goes through SetCreationTime instead of the initializer so that
            // isCreationTimeInUtc is applied. The section numbers, DeviceCategory,
            // IsTelemetryOuting and IsRemoteOffload are not copied to the result.
            result.SetCreationTime(OutingCreationTime, isCreationTimeInUtc);
            // The result is a new object on every call, so changing it does not change this
            // instance.
            return result;
        }

        /// <summary>
        ///     Creates a new <see cref="OutingInformation"/> instance based on the values in a given
        ///     <see cref="PdsOutingInformation"/> object.
        /// </summary>
        /// <param name="pdsInformation">
        ///     The <see cref="PdsOutingInformation"/> to copy from.
        /// </param>
        /// <returns>
        ///     A new <see cref="OutingInformation"/> instance.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        ///     <paramref name="pdsInformation"/> is <see langword="null"/>.
        /// </exception>
        public static OutingInformation CreateFromPdsOutingInformation(PdsOutingInformation pdsInformation) {
            // The null check comes before any property is read, so a null argument fails with
            // ArgumentNullException naming the parameter.
            if (pdsInformation == null) {
                throw new ArgumentNullException(nameof(pdsInformation));
            }

            // I make heavy use of the object initializer syntax. Some of the analysis tools can't handle basic property
            // assignments in object initializers (since it is just syntax sugar) properly.
            OutingInformation result = new OutingInformation {
                FastSectionNumber = pdsInformation.FastSectionNumber,
                FirstSectionNumber = pdsInformation.FirstSectionNumber,
                Id = pdsInformation.ID,
                LastSectionNumber = pdsInformation.LastSectionNumber,
                Location = pdsInformation.Location,
                LongComment = pdsInformation.LongComment,
                Name = pdsInformation.Name,
                OutingCreationTime = pdsInformation.OutingCreationTime,
                OutingNumber = pdsInformation.OutingNumber,
                SessionNumber = pdsInformation.SessionNumber,
                ShortComment = pdsInformation.ShortComment,
                StaticTest = pdsInformation.StaticTest,
                SystemDetails = pdsInformation.SystemDetails,
                UserComment = pdsInformation.UserComment
            };
            // The section numbers have private setters and can be filled only here. Instances
            // built any other way leave FastSectionNumber, FirstSectionNumber and
            // LastSectionNumber at 0.
            return result;
        }
        #endregion methods
    }
}

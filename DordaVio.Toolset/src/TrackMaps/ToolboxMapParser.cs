using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace DordaVio.Toolset.TrackMaps
{
    /// <summary>
    /// Parser for reading legacy binary maps from Toolbox
    /// </summary>
    public static class ToolboxMapParser
    {
        /// <summary>
        ///  IStorage interface CLSID as a string for the XP SDK
        /// </summary>
        private const string IStorageGuid = "0000000b-0000-0000-C000-000000000046";

        /// <summary>
        /// Name of the stream containing the version in map structured files
        /// </summary>
        private const string VersionStreamName = "Version";

        /// <summary>
        /// Name of the stream containing the standard map data in map structured files
        /// </summary>
        private const string StandardMapStreamName = "MapStream";

        /// <summary>
        /// Name of the stream containing the GPS map data in map structured files
        /// </summary>
        private const string GpsMapStreamName = "GPSMapStream";

        /// <summary>
        /// Current standard map stream version
        /// </summary>
        private const uint s_currentStandardMapVersion = 2;

        /// <summary>
        /// Current GPS map stream version
        /// </summary>
        private const uint s_currentGpsMapVersion = 3;

        /// <summary>
        /// CLSID for PDC style map objects (62E78DB2-993A-4E7B-8966-2AEEB38FFCD5)
        /// </summary>
        private static readonly Guid s_standardMapClsid = Guid.Parse("62E78DB2-993A-4E7B-8966-2AEEB38FFCD5");

        /// <summary>
        /// CLSID for GPS map objects (CF39EA4D-D3F1-483B-B95D-BAF3BA64533B)
        /// </summary>
        private static readonly Guid s_gpsMapClsid = Guid.Parse("CF39EA4D-D3F1-483B-B95D-BAF3BA64533B");

        /// <summary>
        /// Standard map length normalizer. The raw value of map points is normalized against this value and then
        /// multiplied by the map length to renormalize.
        /// </summary>
        private const double s_standardMapLengthNormalizer = 65535;

        /// <summary>
        /// Scale factor to convert standard map values to metres
        /// </summary>
        private const double s_standardMapScaleFactor = 0.1;

        /// <summary>
        /// Cached GUID
        /// </summary>
        private static readonly Guid s_iStorageGuid = Guid.Parse(IStorageGuid);

        /// <summary>
        /// Parses the specified binary map file. If the file cannot be parsed null is returned.
        /// </summary>
        /// <param name="fileName">Map file name</param>
        /// <returns>Loaded track map or null if the file is not a valid map file</returns>
        /// <exception cref="NotSupportedException">The map version is not supported</exception>
        /// <exception cref="InvalidOperationException">The map file is malformed and is missing required data</exception>
        /// <exception cref="Exception">The map file cannot be opened</exception>
        public static ITrackMap Parse(string fileName)
        {
            // An empty name is reported as ArgumentNullException too, so callers see a single
            // exception type for a missing name.
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException(nameof(fileName));
            }

            // Stays null when the storage cannot be opened or its CLSID matches neither map kind,
            // which gives the documented null return.
            ToolboxMap result = null;

            // Get the file stream so the exceptions can be surfaced correctly
            using (File.Open(fileName, FileMode.Open, FileAccess.Read))
            {
            }

            // StgOpenStorageEx takes the interface id by ref, so a local copy is passed rather
            // than the readonly static field.
            Guid storageGuid = s_iStorageGuid;
            // A non-zero HRESULT is not thrown; the file is treated as not being a map and null is
            // returned.
            if (UnsafeNativeMethods.StgOpenStorageEx(fileName, STGM.SHARE_DENY_WRITE, STGFMT.DOCFILE, 0, IntPtr.Zero, IntPtr.Zero, ref storageGuid, out UnsafeNativeIStorage storage) == 0)
            {
                // The storage is released even when a parser throws a version or truncation
                // exception.
                try
                {
                    // Flag 0 asks for the element name too, so the returned STATSTG may own a name
                    // string; only the CLSID is used here.
                    storage.Stat(out System.Runtime.InteropServices.ComTypes.STATSTG stgInfo, 0);
                    Guid clsid = stgInfo.clsid;
                    // The root storage CLSID alone picks the parser; the stream names are never
                    // probed to guess the format.
                    if (clsid == s_standardMapClsid)
                    {
                        result = ParseStandardMap(storage);
                    }
                    else if (clsid == s_gpsMapClsid)
                    {
                        result = ParseGpsMap(storage);
                    }
                }
                finally
                {
                    // The COM storage is released right away instead of waiting for finalization,
                    // so the share-deny-write lock on the file is dropped once parsing ends.
                    Marshal.ReleaseComObject(storage);
                }
            }

            return result;
        }

        /// <summary>
        /// Parses the specified map file storage as a standard PDC map
        /// </summary>
        /// <param name="storage">Storage object to parse</param>
        /// <returns>Parsed map</returns>
        private static ToolboxMap ParseStandardMap(UnsafeNativeIStorage storage)
        {
            // Get the version to make sure this version of the app supports this map file
            uint version = GetVersion(storage);
            // Older versions are accepted; only versions newer than 2 are refused, because their
            // layout is unknown.
            if (version > s_currentStandardMapVersion)
            {
                throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Map version {0} is not supported", version));
            }

            // Open the data stream and create the map
            // The file format is always little-endian, so we don't need to worry about endianness conversion
            ToolboxMap map = new ToolboxMap();
            IStream stream = null;
            try
            {
                // Fields are read in a fixed order: basic properties, segments, points, splits,
                // then the trailing value. Changing the order misreads every later field.
                stream = GetStream(storage, StandardMapStreamName);

                ParseBasicProperties(stream, map);
                map.Segments = ReadSegments(stream);
                // Points come after the basic properties because their distance scaling needs
                // map.Length, which is read first.
                map.Points = ReadStandardPoints(stream, map.Length);

                map.Splits = ReadSplits(stream);

                // If the map version is later than 1 then there is an additional value
                // that's not used
                if (version > 1)
                {
                    // This value is read so the layout is consumed fully. It is discarded, and a
                    // short stream still throws here.
                    ReadUInt32(stream);
                }

            }
            finally
            {
                if (stream != null)
                {
                    Marshal.ReleaseComObject(stream);
                }
            }

            return map;
        }

        /// <summary>
        /// Parses the specified map file storage as a GPS map
        /// </summary>
        /// <param name="storage">Storage object to parse</param>
        /// <returns>Parsed map</returns>
        private static ToolboxGpsMap ParseGpsMap(UnsafeNativeIStorage storage)
        {
            // Get the version to make sure this version of the app supports this map file
            uint version = GetVersion(storage);
            // GPS maps accept versions up to 3; the version also controls the point size and the
            // trailing field below.
            if (version > s_currentGpsMapVersion)
            {
                throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "GPS map version {0} is not supported", version));
            }

            // Open the data stream and create the map
            // The file format is always little-endian, so we don't need to worry about endianness conversion
            ToolboxGpsMap map = new ToolboxGpsMap();
            IStream stream = null;
            try
            {
                stream = GetStream(storage, GpsMapStreamName);

                ParseBasicProperties(stream, map);
                map.Segments = ReadSegments(stream);
                // The version is passed through because from version 2 each point carries four
                // extra doubles that must be skipped.
                map.Points = ReadGpsPoints(stream, version);
                map.Splits = ReadSplits(stream);

                // Get the transformation matrix
                map.SetTransformationMatrix(ReadMatrix(stream, 4, 4));

                // If the map version is later than 2 then there is an additional value
                // that's not used
                if (version > 2)
                {
                    // Version 3 and later add one trailing 32-bit value, which is discarded.
                    ReadUInt32(stream);
                }

            }
            finally
            {
                if (stream != null)
                {
                    Marshal.ReleaseComObject(stream);
                }
            }

            return map;
        }

        /// <summary>
        /// Gets a stream from the specified storage object
        /// </summary>
        /// <param name="storage">Structured storage to read the stream from</param>
        /// <param name="streamName">Name of the stream to open</param>
        /// <returns>Stream object</returns>
        /// <exception cref="Exception">The stream cannot be opened</exception>
        private static IStream GetStream(UnsafeNativeIStorage storage, string streamName)
        {
            // OpenStream uses PreserveSig, so failure comes back as a non-zero HRESULT and is
            // turned into InvalidOperationException here.
            if (storage.OpenStream(streamName, 0, STGM.SHARE_EXCLUSIVE, 0, out IStream result) != 0)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Failed to find the {0} stream", streamName));
            }

            return result;
        }

        /// <summary>
        /// Gets the map data version from a structured storage object
        /// </summary>
        /// <param name="storage">Storage object to fetch the version from</param>
        /// <returns>Version number</returns>
        /// <exception cref="InvalidOperationException">The version stream cannot be opened</exception>
        /// <exception cref="Exception">The version stream cannot be opened</exception>
        private static uint GetVersion(UnsafeNativeIStorage storage)
        {
            // A zero result never reaches callers, since a missing stream throws and a short read
            // throws inside ReadUInt32.
            uint result = 0;
            IStream versionStream = null;
            try
            {
                // The version is contained within the map, we need to get that value instead of the suffix
                // for the file name. This will allow small fixes or minor updates to be made without
                // the users having to update all their maps to the new name.
                if (storage.OpenStream(VersionStreamName, 0, STGM.SHARE_EXCLUSIVE, 0, out versionStream) == 0)
                {
                    // Only the first four bytes of the Version stream are read; any further bytes
                    // are ignored.
                    result = ReadUInt32(versionStream);
                }
                else
                {
                    // A storage with a map CLSID but no Version stream counts as malformed rather
                    // than unsupported.
                    throw new InvalidOperationException("Failed to find the map version stream");
                }
            }
            finally
            {
                if (versionStream != null)
                {
                    // The version stream is released before the data stream is opened. Both use
                    // SHARE_EXCLUSIVE, so releasing it keeps the two opens from clashing.
                    Marshal.ReleaseComObject(versionStream);
                }
            }

            return result;
        }

        /// <summary>
        /// Parses basic track map data from a stream
        /// </summary>
        /// <param name="stream">Stream to read the file from</param>
        /// <param name="map">Map to set property values for</param>
        private static void ParseBasicProperties(IStream stream, ToolboxMap map)
        {
            // Length and InitialAngle are 32-bit floats widened to the map's properties; Length
            // later scales point distances.
            map.Length = ReadSingle(stream);
            map.InitialAngle = ReadSingle(stream);
            map.Name = ReadString(stream);
            map.StraightColor = ReadColor(stream);
            map.CornerColor = ReadColor(stream);
        }

        /// <summary>
        /// Reads the segments from a stream
        /// </summary>
        /// <param name="stream">Stream to read the segments from</param>
        /// <returns>Collection of track map segments</returns>
        private static ICollection<ITrackMapSegment> ReadSegments(IStream stream)
        {
            var result = new List<ITrackMapSegment>();

            // Get the number of segments
            uint numberOfSegments = ReadUInt32(stream);
            for (uint i = 0; i < numberOfSegments; ++i)
            {
                int firstPointIndex = ReadInt32(stream);
                int lastPointIndex = ReadInt32(stream);
                // Only the exact value 1 means a corner. Any other value, including 2, is read as
                // a straight.
                bool isCorner = ReadUInt32(stream) == 1;

                // The label location precedes the name and label strings
                Int32Rect labelLocation = ReadInt32Rect(stream);
                // The two ReadString calls run left to right as arguments, so the first string is
                // the name and the second the label.
                ToolboxMapSegment segment = new ToolboxMapSegment(
                    firstPointIndex,
                    lastPointIndex,
                    isCorner,
                    ReadString(stream),
                    ReadString(stream),
                    labelLocation);
                result.Add(segment);
            }

            return result;
        }

        /// <summary>
        /// Reads standard map points from a stream
        /// </summary>
        /// <param name="stream">Stream to read the points from</param>
        /// <param name="trackLength">Track length needed to normalize the distance values</param>
        /// <returns>Collection of map points</returns>
        private static ICollection<ITrackMapPoint> ReadStandardPoints(IStream stream, double trackLength)
        {
            var result = new List<ITrackMapPoint>();

            // Get the number of points
            uint numberOfPoints = ReadUInt32(stream);

            for (uint i = 0; i < numberOfPoints; ++i)
            {
                // Arguments are evaluated left to right, so the stream order per point is x, y,
                // then the distance fraction. Each point is 12 bytes.
                ToolboxMapPoint point = new ToolboxMapPoint(
                    ReadInt32(stream) * s_standardMapScaleFactor,
                    ReadInt32(stream) * s_standardMapScaleFactor,
                    0,
                    (ReadInt32(stream) * trackLength) / s_standardMapLengthNormalizer);
                result.Add(point);
            }

            return result;
        }

        /// <summary>
        /// Reads GPS points from a stream
        /// </summary>
        /// <param name="stream">Stream to read the points from</param>
        /// <param name="version">Version of the data being read</param>
        /// <returns>Collection of GPS points</returns>
        private static ICollection<ITrackMapPoint> ReadGpsPoints(IStream stream, uint version)
        {
            var result = new List<ITrackMapPoint>();

            // Get the number of points
            uint numberOfPoints = ReadUInt32(stream);
            for (uint i = 0; i < numberOfPoints; ++i)
            {
                // Each base record holds four doubles in the order x, y, z, d, and Z is kept here
                // unlike standard maps.
                ToolboxMapPoint point = new ToolboxMapPoint(ReadDouble(stream), ReadDouble(stream), ReadDouble(stream), ReadDouble(stream));

                if (version > 1)
                {
                    // From version 2 each point has four more doubles (32 bytes). They are skipped
                    // to stay aligned, not stored.
                    ReadDouble(stream);
                    ReadDouble(stream);
                    ReadDouble(stream);
                    ReadDouble(stream);
                }
                result.Add(point);
            }

            return result;
        }

        /// <summary>
        /// Reads split positions from a stream
        /// </summary>
        /// <param name="stream">Stream to read the split positions from</param>
        /// <returns>Collection of split positions</returns>
        private static ICollection<float> ReadSplits(IStream stream)
        {
            var result = new List<float>();

            // Get the number of splits
            uint numberOfSplits = ReadUInt32(stream);
            for (uint i = 0; i < numberOfSplits; ++i)
            {
                result.Add(ReadSingle(stream));
            }

            return result;
        }

        /// <summary>
        /// Reads a 32-bit unsigned value from the stream
        /// </summary>
        /// <param name="stream">Stream to read from</param>
        /// <returns>Value at the current stream position</returns>
        private static uint ReadUInt32(IStream stream)
        {
            // BitConverter uses machine byte order, which matches the little-endian file format on
            // x86 and x64 only.
            return BitConverter.ToUInt32(ReadData(stream, 4), 0);
        }

        /// <summary>
        /// Reads a 32-bit signed value from the stream
        /// </summary>
        /// <param name="stream">Stream to read from</param>
        /// <returns>Value at the current stream position</returns>
        private static int ReadInt32(IStream stream)
        {
            return BitConverter.ToInt32(ReadData(stream, 4), 0);
        }

        /// <summary>
        /// Reads a 32-bit floating point value from the stream stream
        /// </summary>
        /// <param name="stream">Stream to read from</param>
        /// <returns>Value at the current stream position</returns>
        private static float ReadSingle(IStream stream)
        {
            return BitConverter.ToSingle(ReadData(stream, 4), 0);
        }

        /// <summary>
        /// Reads a 64-bit floating point value from the stream stream
        /// </summary>
        /// <param name="stream">Stream to read from</param>
        /// <returns>Value at the current stream position</returns>
        private static double ReadDouble(IStream stream)
        {
            return BitConverter.ToDouble(ReadData(stream, 8), 0);
        }

        /// <summary>
        /// Reads a string from the stream
        /// </summary>
        /// <param name="stream">Stream to read the string from</param>
        /// <returns>String data</returns>
        private static string ReadString(IStream stream)
        {
            // Strings are prefixed by the size in bytes then the unicode characters with a null terminator
            int stringSize = ReadInt32(stream);
            string result = string.Empty;
            // A zero or negative size gives an empty string and consumes no further bytes.
            if (stringSize > 0)
            {
                byte[] stringData = ReadData(stream, stringSize);
                result = Encoding.Unicode.GetString(stringData);
                // Only trailing NULs are removed; an odd byte count leaves the last byte decoded
                // as a replacement character.
                result = result.TrimEnd('\0');
            }

            return result;
        }

        /// <summary>
        /// Reads a 32-bit colour
        /// </summary>
        /// <param name="stream">Stream to read the colour format from</param>
        /// <returns>Current colour</returns>
        private static Color ReadColor(IStream stream)
        {
            // Colours are stored as an OLE colour value
            System.Drawing.Color drawingColor = System.Drawing.ColorTranslator.FromOle(ReadInt32(stream));
            return Color.FromArgb(drawingColor.A, drawingColor.R, drawingColor.G, drawingColor.B);
        }

        /// <summary>
        /// Reads a 32-bit integer based rectangle
        /// </summary>
        /// <param name="stream">Stream to read the rectangle from</param>
        /// <returns>Rectangle</returns>
        private static Int32Rect ReadInt32Rect(IStream stream)
        {
            // RECTs are stored as left, top, right, bottom instead of left, top, width, height
            int left = ReadInt32(stream);
            int top = ReadInt32(stream);
            int right = ReadInt32(stream);
            int bottom = ReadInt32(stream);

            // Width and height are computed from the edges. Example: left 10, right 50 gives width
            // 40; reversed edges give a negative size.
            return new Int32Rect(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// Reads a matrix of the specified size from a stream
        /// </summary>
        /// <param name="stream">Stream to read the matrix from</param>
        /// <param name="rows">Number of rows to read</param>
        /// <param name="columns">Number of columns to read</param>
        /// <returns>Double precision floating point matrix</returns>
        private static double[,] ReadMatrix(IStream stream, int rows, int columns)
        {
            // Values are read in row-major order, filling each row before moving to the next.
            double[,] result = new double[rows, columns];
            for (int i = 0; i < rows; ++i)
            {
                for (int j = 0; j < columns; ++j)
                {
                    result[i, j] = ReadDouble(stream);
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the specified amount of data from the stream
        /// </summary>
        /// <param name="stream">Stream to read from</param>
        /// <param name="length">Amount of data to read</param>
        /// <returns>Array containing the data that was read</returns>
        /// <exception cref="InvalidOperationException">Insufficient data is available to be read from the stream</exception>
        private static unsafe byte[] ReadData(IStream stream, int length)
        {
            byte[] data = new byte[length];

            ulong read = 0;
            // Read blocks until length bytes arrive or the stream ends, and reports the count
            // through a pointer to a stack local.
            stream.Read(data, data.Length, new IntPtr(&read));
            // Any short read is an error, so a truncated file fails at the first missing field and
            // never yields partial values.
            if ((long)read != data.Length)
            {
                // Insufficient data was read
                throw new InvalidOperationException("Insufficient data in map stream");
            }

            return data;
        }

        /// <summary>
        /// Unsafe native methods for XP
        /// </summary>
        private static class UnsafeNativeMethods
        {
            [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
            [SuppressUnmanagedCodeSecurity]
            internal static extern int StgOpenStorageEx([In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName, STGM grfMode, STGFMT stgfmt, int grfAttrs, nint pStgOptions, nint reserved2, ref Guid riid, out UnsafeNativeIStorage ppObjectOpen);
        }

        /// <summary>
        /// Structured storage access definitions
        /// </summary>
        [Flags]
        private enum STGM
        {
            // Default mode
            DIRECT = 0x00000000,

            // Transacted mode
            TRANSACTED = 0x00010000,

            // Structured storage modes
            SIMPLE = 0x08000000,

            // Access modes
            READ = 0x00000000,
            WRITE = 0x00000001,
            READWRITE = 0x00000002,

            // Sharing modes
            SHARE_DENY_NONE = 0x00000040,
            SHARE_DENY_READ = 0x00000030,
            /// <summary>
            /// SHARE_DENY_WRITE lets other readers keep the map file open while it is parsed but
            /// blocks writers.
            /// </summary>
            SHARE_DENY_WRITE = 0x00000020,
            SHARE_EXCLUSIVE = 0x00000010,

            // Deletion modes
            PRIORITY = 0x00040000,
            DELETEONRELEASE = 0x04000000,

            // Mode for opening storage
            NOSCRATCH = 0x00100000,

            // Mode for CreateStorage
            CREATE = 0x00001000,
            CONVERT = 0x00020000,
            FAILIFTHERE = 0x00000000,

            // File system flags
            NOSNAPSHOT = 0x00200000,
            DIRECT_SWMR = 0x00400000,
        }

        /// <summary>
        /// Structured storage open modes
        /// </summary>
        private enum STGFMT
        {
            STORAGE = 0,
            FILE = 3,
            ANY = 4,
            /// <summary>
            /// DOCFILE requires a compound file; other files make StgOpenStorageEx fail, so Parse
            /// returns null.
            /// </summary>
            DOCFILE = 5

        }

        /// <summary>
        /// Declared only so that EnumElements in the storage interface can be typed.
        /// </summary>
        [ComImport, Guid("0000000d-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), SuppressUnmanagedCodeSecurity]
        private interface UnsafeNativeIEnumSTATSTG
        {
            void Next(uint celt, out System.Runtime.InteropServices.ComTypes.STATSTG rgelt, out uint pceltFetched);
            void Skip(uint celt);
            void Reset();
            void Clone(out UnsafeNativeIEnumSTATSTG ppenum);
        }

        /// <summary>
        /// XP IStorage interface
        /// </summary>
        [ComImport, Guid(IStorageGuid), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), SuppressUnmanagedCodeSecurity]
        private interface UnsafeNativeIStorage
        {
            /// <summary>
            /// The vtable order has to match IStorage exactly; reordering the members would call
            /// the wrong native slot.
            /// </summary>
            [PreserveSig]
            int CreateStream(
                [In, MarshalAs(UnmanagedType.LPWStr)]
                string pwcsName,
                STGM grfMode,
                int reserved1,
                int reserved2,
                out IStream ppstm);

            // The return value must be PreserveSig because STG_E_FILENOTFOUND is a success code for some odd reason
            [PreserveSig]
            int OpenStream(
                [In, MarshalAs(UnmanagedType.LPWStr)]
                string pwcsName,
                int reserved1,
                STGM grfMode,
                int reserved2,
                out IStream ppstm);

            [PreserveSig]
            int CreateStorage(
                [In, MarshalAs(UnmanagedType.LPWStr)]
                string pwcsName,
                STGM grfMode,
                int reserved1,
                int reserved2,
                out UnsafeNativeIStorage ppstg);

            // The return value must be PreserveSig because STG_E_FILENOTFOUND is a success code for some odd reason
            [PreserveSig]
            int OpenStorage(
                [In, MarshalAs(UnmanagedType.LPWStr)]
                string pwcsName,
                UnsafeNativeIStorage pstgPriority,
                STGM grfMode,
                nint snbExclude,
                int reserved,
                out UnsafeNativeIStorage ppstg);

            void CopyTo(
                int ciidExclude,
                [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] Guid[] rgiidExclude,
                nint snbExclude,
                UnsafeNativeIStorage ppstg);

            void MoveElementTo(
                [In, MarshalAs(UnmanagedType.LPWStr)]
                string pwcsName,
                UnsafeNativeIStorage pstgDest,
                [In, MarshalAs(UnmanagedType.LPWStr)]
                string pwcsNewName,
                int grfFlags);

            void Commit(
                int grfCommitFlags);

            void Revert();

            void EnumElements(
                int reserved1,
                nint reserved2,
                int reserved3,
                out UnsafeNativeIEnumSTATSTG ppEnum);

            void DestroyElement(
                [In, MarshalAs(UnmanagedType.LPWStr)]
                string pwcsName);

            void RenameElement(
                [In, MarshalAs(UnmanagedType.LPWStr)]
                string pwcsOldName,
                [In, MarshalAs(UnmanagedType.LPWStr)]
                string pwcsNewName);

            void SetElementTimes(
                [In, MarshalAs(UnmanagedType.LPWStr)]
                string pwcsName,
                System.Runtime.InteropServices.ComTypes.FILETIME pctime,
                System.Runtime.InteropServices.ComTypes.FILETIME patime,
                System.Runtime.InteropServices.ComTypes.FILETIME pmtime);

            void SetClass(
                [In] ref Guid clsid);

            void SetStateBits(
                int grfStateBits,
                int grfMask);

            /// <summary>
            /// Stat is not PreserveSig, so a failing HRESULT is raised as an exception.
            /// </summary>
            void Stat(
                out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg,
                int grfStatFlag);
        }
    }
}

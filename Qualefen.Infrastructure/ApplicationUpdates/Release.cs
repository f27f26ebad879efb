namespace Qualefen.Infrastructure.ApplicationUpdates
{
    using System.Diagnostics;

    /// <summary>
    /// A published release of an application: its version and where its installer archive lies, relative to the
    /// updates download root.
    /// </summary>
    [DebuggerDisplay("{Major}.{Minor}.{Build}.{Patch} Beta {IsBeta}")]
    public class Release
    {
        public int Major { get; set; }

        public int Minor { get; set; }

        public int Build { get; set; }

        public int Patch { get; set; }

        public bool IsBeta { get; set; }

        public string Location { get; set; }
    }
}

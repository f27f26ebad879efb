/*
 * A model for the advanced copy of changelog entries, which IChangelogDialogDisplayer shows. Its
 * flags pick which fields to copy, and CopyAll or SelectedVersions pick the entries. GetOptions
 * and GetVersions hand these choices back, and Close asks the dialog to shut.
 */
using Qualefen.UI;
using System;
using System.Collections.Generic;

namespace DordaVio.Toolset.Shell.Setup
{
    public interface IAdvanceCopyChangelogViewModel
    {
        bool CanEditManufacturerChangelog { get; }
        bool CopyAll { get; set; }
        string SelectedVersions { get; set; }
        bool Version { get; set; }
        bool Title { get; set; }
        bool Text { get; set; }
        bool PrivateText { get; set; }
        bool LastModified { get; set; }
        SimpleCommand CopyCommand { get; }
        event EventHandler Close;
        ChangelogClipboardOptions GetOptions();
        IEnumerable<int> GetVersions();
    }
}

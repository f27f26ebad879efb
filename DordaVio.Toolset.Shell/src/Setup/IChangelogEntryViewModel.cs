/*
 * One changelog entry as the view sees it: version numbers, an editable title and text, an
 * expanded flag, and clipboard text built from ChangelogClipboardOptions such as those GetOptions
 * returns.
 */
using Qualefen.UI;
using System;

namespace DordaVio.Toolset.Shell.Setup
{
    public interface IChangelogEntryViewModel
    {
        int ManufacturerVersion { get; }
        int Version { get; }
        string DisplayVersion { get; }
        DateTime LastModified { get; }
        string Title { get; set; }
        string DisplayTitle { get; }
        string Text { get; set; }
        bool IsExpanded { get; set; }
        SimpleCommand CopyCommand { get; }
        string GetClipboardText(ChangelogClipboardOptions options);
    }
}

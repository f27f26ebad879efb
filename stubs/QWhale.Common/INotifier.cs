// A stand-in for the QWhale syntax editor's notifier interface (the editor library is not served by any registry).

using System;

namespace QWhale.Common
{
    /// <summary>
    /// An object that is told when something it listens to has changed (a syntax parser is told when its scheme has
    /// been loaded).
    /// </summary>
    public interface INotifier
    {
        void Notification(object sender, EventArgs e);
    }
}

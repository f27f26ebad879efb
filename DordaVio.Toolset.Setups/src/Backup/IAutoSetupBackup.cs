/*
 * A disposable backup handle that is told when saving succeeded.
 */
using System;

namespace DordaVio.Toolset.Setups.Backup
{
    public interface IAutoSetupBackup : IDisposable
    {
        void MarkSaveSucceeded();
    }
}

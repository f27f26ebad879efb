/*
 * Reports a send's lifecycle back to its owner. This covers pre-send completion with the setup
 * identifier, progress by phase, and warnings the user must accept. It also covers a settings
 * backup that can be cancelled through a wait handle, deletion of that backup, errors, and
 * completion.
 */
using DordaVio.Toolset.Send;
using System;
using System.Collections.Generic;
using System.Threading;

namespace DordaVio.Toolset.Ethernet.Send
{
   internal interface ISendManagerCallback : IMarshalByRefObject, IAllowCancelCallback
   {
      void OnPreSendCompleted(Guid setupIdentifier);

      bool OnPromptUserToContinueSending(IEnumerable<string> warningMessages, bool continueRequiresOverride);

      void OnError(string errorMessage);

      void OnCompleted();

      void OnProgressChanged(SendPhase sendPhase, double? proportion, string summary, string details);

      bool OnBackupSettings(WaitHandle cancel, out string warningMessage);

      void OnDeleteSettingsBackup();

      void OnCacheSentDynamicDataSetValues();
   }
}

/*
 * Runs a SendManager on its own long-running task and exposes it as an ISendManager that can be
 * called across a remoting boundary. The constructor only builds the task. The SendManager itself
 * is created inside the task once ISendManager.Send starts it, so Abort and the notification
 * methods do nothing until then. A CancelRequest from SendProgress cancels a token source whose
 * token goes to both the task and the SendManager. When the task ends faulted or canceled, a
 * continuation logs the cause and reports a PostSend progress update and an error through the
 * callback; a successful run reports nothing here.
 */
using Qualefen.Chp.Communication;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Ethernet.Properties;
using DordaVio.Toolset.Send;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using System.Threading.Tasks;

namespace DordaVio.Toolset.Ethernet.Send
{
   /// <summary>
   /// This class is the wrapper to <see cref="ISendManager"/>, which works across the isolated process boundary.
   /// </summary>
   internal class SendManagerWrapper : MarshalByRefObject, ISendManager, IMarshalByRefObject
   {
      private const string s_logSource = "SendManagerWrapper";

      private ISendManager m_sendManager;
      private Task m_sendTask;
      /// <summary>
      /// Its token is given both to the Task constructor and to the SendManager, so one Cancel
      /// reaches the task and the work inside it.
      /// </summary>
      private CancellationTokenSource m_tokenSource = new CancellationTokenSource();
      private readonly ISendManagerCallback m_callback;
      private readonly SendProgress m_sendProgress;

      public SendManagerWrapper(ISendManagerCallback callback, IDevice device, Guid currentSetupIdentifier, Stream currentPcPrivateStream,
                                Guid targetSetupIdentifier, Stream targetPcPrivateStream,
                                KeyValuePair< string, IPEndPoint >[] targetEndPoints,
                                IPEndPoint mainDeviceEndPoint, EthernetDeviceContextInfo[] ancillaries, SendProgress sendProgress)
      {
         m_callback = callback;
         m_sendProgress = sendProgress;
         // The task is only constructed here and is started by Send. LongRunning asks the
         // scheduler for a dedicated thread rather than a pool thread, which is the thread named
         // below.
         m_sendTask = new Task((Action)delegate
         {
            Thread.CurrentThread.Name = "Send Thread";
            // Created on the send thread, so m_sendManager stays null until the task has begun
            // running; the forwarding methods check for that.
            m_sendManager = new SendManager(callback, device, currentSetupIdentifier, currentPcPrivateStream,
                                            targetSetupIdentifier, targetPcPrivateStream, targetEndPoints,
                                            mainDeviceEndPoint, ancillaries, m_tokenSource.Token);
            m_sendManager.Send();
         }, m_tokenSource.Token, TaskCreationOptions.LongRunning);

         // Removed again in Dispose.
         m_sendProgress.CancelRequest += m_sendProgress_CancelRequest;
      }

      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      private void Dispose(bool disposing)
      {
         if (disposing)
         {
            if (m_sendProgress != null)
            {
               m_sendProgress.CancelRequest -= m_sendProgress_CancelRequest;
            }

            if (m_sendTask != null)
            {
               // Task.Dispose throws unless the task has completed. The completion that leads here is
               // posted to the dispatcher before the send delegate has returned, so a task still
               // running is left to the collector.
               if (m_sendTask.IsCompleted)
               {
                  m_sendTask.Dispose();
               }
               m_sendTask = null;
            }

            if (m_sendManager != null)
            {
               m_sendManager.Dispose();
               m_sendManager = null;
            }

            if(m_tokenSource != null)
            {
               m_tokenSource.Dispose();
               m_tokenSource = null;
            }
         }
      }

      private void m_sendProgress_CancelRequest(object sender, EventArgs e)
      {
         // The guard turns repeated cancel requests, and requests after disposal, into no-ops.
         if(m_tokenSource != null && !m_tokenSource.IsCancellationRequested)
         {
            m_tokenSource.Cancel();
         }
      }

      /// <inheritdoc />
      ILease IMarshalByRefObject.GetLifetimeServiceAsILease()
      {
         // Gives callers on the other side of the boundary the remoting lease typed as ILease;
         // GetLifetimeService returns it as object.
         return (ILease)GetLifetimeService();
      }

      #region ISendManager implementation

      /// <inheritdoc />
      void ISendManager.Send()
      {
         // Task.Start throws InvalidOperationException if called a second time, so Send can be
         // used only once per wrapper.
         m_sendTask.Start();
         // The continuation runs however the task ends, but handles only the faulted and canceled
         // outcomes.
         m_sendTask.ContinueWith(delegate (Task task)
         {
            if (task.IsFaulted)
            {
               // If no message can be extracted, this stays null and OnError is called with null.
               string errorMessage = null;

               if (task.Exception != null)
               {
                  errorMessage = ExtractErrorMessage(task.Exception);

                  if (!string.IsNullOrEmpty(errorMessage))
                  {
                     Log.Add(Severity.Error, s_logSource, errorMessage);
                  }
                  else
                  {
                     // Used when no SendException or cancellation message was found, so the whole
                     // exception is still logged.
                     Log.Add(s_logSource, task.Exception);
                  }
               }

               m_callback.OnProgressChanged(SendPhase.PostSend, null, Resources.SendSummary_SendFailed, null);
               m_callback.OnError(errorMessage);
            }
            else if (task.IsCanceled)
            {
               Log.Add(Severity.Error, s_logSource, Resources.SendResult_SendCanceled);
               m_callback.OnProgressChanged(SendPhase.PostSend, null, Resources.SendResult_SendCanceled, null);
               m_callback.OnError(Resources.SendResult_SendCanceled);
            }
         });
      }

      /// <inheritdoc />
      void ISendManager.Abort(string errorMessage)
      {
         if (m_sendManager != null)
         {
            m_sendManager.Abort(errorMessage);
         }
      }

      /// <summary>
      /// Checks the direct inner exceptions in priority order: a SendException first, then any
      /// OperationCanceledException, then recursion into nested AggregateExceptions, returning the
      /// first non-empty message. Example: Aggregate{IOException, Aggregate{SendException}} misses
      /// both checks, the IOException recurses with null and yields null, then the nested aggregate
      /// yields the SendException's LocalizedMessage. Null input returns null.
      /// </summary>
      private static string ExtractErrorMessage(AggregateException aggregateException)
      {
         string errorMessage = null;
         if (aggregateException != null)
         {
            // try to find a SendException and once found take its localized message
            SendException sendEx = aggregateException.InnerExceptions.FirstOrDefault(ex => ex is SendException) as SendException;
            if (sendEx != null)
            {
               errorMessage = sendEx.LocalizedMessage;
            }
            // if no SendException has been found, try to find an OperationCanceledException (e.g. when send is canceled).
            // If found, get its Localized message string.
            else if (aggregateException.InnerExceptions.FirstOrDefault(ex => ex is OperationCanceledException) != null)
            {
               errorMessage = Resources.SendResult_SendCanceled;
            }
            // Finally, check all inner exceptions if some of them are kind of aggregate exception.
            // Then, check this exceptions for send exceptions and cancel exceptions and extract message (recursive call of this method).
            else
            {
               foreach (Exception exception in aggregateException.InnerExceptions)
               {
                  // A non-aggregate inner exception becomes null through the cast and returns
                  // null, so it is passed over.
                  errorMessage = ExtractErrorMessage(exception as AggregateException);

                  if (!string.IsNullOrEmpty(errorMessage))
                  {
                     break;
                  }
               }
            }
         }
         return errorMessage;
      }

      /// <inheritdoc />
      void ISendManager.OnConnectionStateChanged(string ancillaryName, bool isConnected)
      {
         // Null until the send task has created the manager; calls made before that are dropped.
         if (m_sendManager != null)
         {
            m_sendManager.OnConnectionStateChanged(ancillaryName, isConnected);
         }
      }

      /// <inheritdoc />
      void ISendManager.OnSetupIdentifierChanged(Guid guid)
      {
         if (m_sendManager != null)
         {
            m_sendManager.OnSetupIdentifierChanged(guid);
         }
      }
      #endregion
   }
}

/*
 * Tracks which offload services have asked their device for background outing data, and turns the
 * replies and timeouts of one shared socket handler into a support state for each service. A
 * request goes out only once for each tracked service. Each event's device address is matched back
 * to a tracked service by NetworkAddress equality. A reply sets Supported or
 * SupportedWithoutSyncData and stores the summary message. A timeout either requests again, when
 * support is already known, or marks the service Unsupported, refreshes it and stops tracking it.
 */
using Qualefen.Chp.Communication.Offload;
using DordaVio.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DordaVio.Toolset.Ethernet.Offload
{
   /// <summary>
   /// Provides services to retrieve background outing data.
   /// </summary>
   internal class BackgroundOutingService : IDisposable
   {
      private const string s_source = "Background Outing Service";

      /// <summary>
      /// Created in the constructor and set to null on dispose; RequestBackgroundOutingData checks
      /// for null, so requests made after disposal are skipped.
      /// </summary>
      private BackgroundOutingSocketHandler m_backgroundOutingSocketHandler;
      /// <summary>
      /// Services with a request sent and not yet stopped or dropped. Membership decides both
      /// whether a new request is sent and whether an incoming event is acted on.
      /// </summary>
      private List<OffloadService> m_offloadServices = new List<OffloadService>();

      /// <summary>
      /// Creates an instance of <see cref="BackgroundOutingService"/>.
      /// </summary>
      public BackgroundOutingService()
      {
         Log.Add(Severity.Verbose, s_source, "Starting service");

         m_backgroundOutingSocketHandler = new BackgroundOutingSocketHandler();
         m_backgroundOutingSocketHandler.DataTimedOut += m_backgroundOutingSocketHandler_BackgroundOutingDataTimedOut;
         m_backgroundOutingSocketHandler.DataReceived += m_backgroundOutingSocketHandler_BackgroundOutingDataReceived;

         Log.Add(Severity.Verbose, s_source, "Started service");
      }

      /// <inheritdoc />
      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      ~BackgroundOutingService()
      {
         Dispose(false);
      }

      /// <summary>
      /// Only the disposing path does any work; the finalizer passes false and leaves the socket
      /// handler alone.
      /// </summary>
      private void Dispose(bool disposing)
      {
         if (disposing)
         {
            Log.Add(Severity.Verbose, s_source, "Stopping service");

            if (m_backgroundOutingSocketHandler != null)
            {
               m_backgroundOutingSocketHandler.Dispose();
               m_backgroundOutingSocketHandler = null;
            }

            Log.Add(Severity.Verbose, s_source, "Stopped service");
         }
      }

      /// <summary>
      /// Requests background outing data from the device on the specified <see cref="OffloadService"/>
      /// </summary>
      /// <param name="offloadService">Provides offload services to the device.</param>
      internal void RequestBackgroundOutingData(OffloadService offloadService)
      {
         // The Contains check makes repeat calls for a service already tracked into no-ops, until
         // it is stopped or dropped after a timeout.
         if (m_backgroundOutingSocketHandler != null && !m_offloadServices.Contains(offloadService))
         {
            m_backgroundOutingSocketHandler.RequestBackgroundOutingData(offloadService.Device.NetworkAddress, offloadService.Device.IsLittleEndian);
            m_offloadServices.Add(offloadService);
         }
      }

      internal void StopBackgroundOutingData(OffloadService offloadService)
      {
         // Revokes by device address and removes the service whether or not it was being tracked.
         m_backgroundOutingSocketHandler.RevokeBackgroundOutingData(offloadService.Device.NetworkAddress);
         m_offloadServices.Remove(offloadService);
      }

      private void m_backgroundOutingSocketHandler_BackgroundOutingDataTimedOut(object sender, BackgroundOutingDataTimedOutEventArgs e)
      {
         // Takes the first tracked service whose device address equals the event's; events for
         // untracked addresses are ignored.
         OffloadService offloadService = m_offloadServices.Where(service => service.Device.NetworkAddress.Equals(e.DeviceAddress)).FirstOrDefault();
         if (offloadService != null)
         {
            switch(offloadService.BackgroundOutingDataState)
            {
               // A timeout before any reply (Unknown) means the device is treated as unsupported.
               // The service is refreshed with false and dropped, so later events for it are
               // ignored and a new request for it will be sent.
               case BackgroundOutingDataState.Unknown:
               case BackgroundOutingDataState.Unsupported:
                  offloadService.BackgroundOutingDataState = BackgroundOutingDataState.Unsupported;

                  offloadService.Refresh(false);

                  m_offloadServices.Remove(offloadService);

                  break;

               // Once a reply has been seen, a timeout just sends the request again with the same
               // endianness, and the service stays tracked.
               case BackgroundOutingDataState.Supported:
               case BackgroundOutingDataState.SupportedWithoutSyncData:
                  m_backgroundOutingSocketHandler.RequestBackgroundOutingData(offloadService.Device.NetworkAddress, offloadService.Device.IsLittleEndian);
                  break;

               default:
                  // Any state other than the four handled ones throws.
                  throw new UnexpectedEnumValueException("BackgroundOutingDataState", (int)offloadService.BackgroundOutingDataState, typeof(BackgroundOutingDataState));
            }
         }
      }

      private void m_backgroundOutingSocketHandler_BackgroundOutingDataReceived(object sender, BackgroundOutingDataReceivedEventArgs e)
      {
         OffloadService offloadService = m_offloadServices.Where(service => service.Device.NetworkAddress.Equals(e.DeviceAddress)).FirstOrDefault();
         if (offloadService != null)
         {
            // Check if there are any combined loggers in the background outing data
            if (e.Message.Outings.Any(o => o.IsCombined))
            {
               // Check whether all combined background outings have no sync loggers
               // If all have no sync loggers, the device is supported without sync data
               if (e.Message.Outings.Where(o => o.IsCombined).All(o => !o.SyncLoggers.Any()))
               {
                  // Example: two combined outings, both with empty SyncLoggers, give
                  // SupportedWithoutSyncData; if either has one sync logger, the result is
                  // Supported.
                  offloadService.BackgroundOutingDataState = BackgroundOutingDataState.SupportedWithoutSyncData;
               }
               else
               {
                  offloadService.BackgroundOutingDataState = BackgroundOutingDataState.Supported;
               }
            }
            else
            {
               // No combined outings at all, including an empty Outings list, counts as Supported.
               offloadService.BackgroundOutingDataState = BackgroundOutingDataState.Supported;
            }

            // The message is stored for every matched reply, whatever state was chosen above.
            offloadService.SummaryMessage = e.Message;
         }
      }
   }
}

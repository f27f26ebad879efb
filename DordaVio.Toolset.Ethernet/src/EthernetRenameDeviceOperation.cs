/*
 * Drives one device rename over a shared utility socket handler. Start checks its inputs,
 * subscribes to incoming messages and sends a rename request carrying Name, with a timeout
 * callback. The operation then waits in RenamingDevice until an acknowledgement reaches the
 * message handler or the timeout fires. Either path goes through FinishStep, which logs, turns the
 * severity into a success flag, calls the completion callback and sets the final Step. Dispose
 * detaches from the handler so that late replies and timeouts do nothing.
 */
using System;
using System.Net;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.OSMessages;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Ethernet{
	public sealed class EthernetRenameDeviceOperation : RenameDeviceOperation, IEthernetDeviceOperation{
		/// <summary>
		/// Dispatcher of the thread that constructed the operation; timeout callbacks are re-posted
		/// onto it.
		/// </summary>
		private System.Windows.Threading.Dispatcher m_dispatcher;

		private OSUtilitySocketHandler m_utilitySocketHandler;
		
		private bool m_isDisposed;
		private string m_existingDeviceName;
		private Action<bool> m_onCompleted;

		private const string s_logSource="EthernetRenameDeviceOperation";

		public EthernetRenameDeviceOperation( string name ):base( name ){
			m_dispatcher=System.Windows.Threading.Dispatcher.CurrentDispatcher;
		}

		/// <summary>
		/// Unsubscribing stops the shared socket handler from calling back into this operation, and
		/// m_isDisposed turns any pending timeout or reply into a no-op.
		/// </summary>
		protected override void Dispose( bool disposing ){
			if( disposing ){
				if( ( m_utilitySocketHandler!=null ) ){
					m_utilitySocketHandler.MessageReceived-=m_utilitySocketHandler_MessageReceived;
					m_utilitySocketHandler=null;
				}

				m_dispatcher=null;

				m_isDisposed=true;
			}

			base.Dispose( disposing );
		}

		void IEthernetDeviceOperation.Start( OSUtilitySocketHandler utilitySocketHandler, string existingName, IPEndPoint endPoint, Action<bool> onCompleted ){
			if( ( utilitySocketHandler==null ) )
				throw new ArgumentNullException( "utilitySocketHandler" );
			if( string.IsNullOrEmpty( existingName ) )
				throw new ArgumentNullException( "existingName" );
			if( ( onCompleted==null ) )
				throw new ArgumentNullException( "onCompleted" );
			if( m_isDisposed )
				throw new ObjectDisposedException( s_logSource );

			m_existingDeviceName=existingName;
			m_onCompleted=onCompleted;

			m_utilitySocketHandler=utilitySocketHandler;
			m_utilitySocketHandler.MessageReceived+=m_utilitySocketHandler_MessageReceived;

			var name=Name;

			// OnRenameTimedOut is passed as the timeout callback; it checks dispatcher access
			// itself before reading Step.
			m_utilitySocketHandler.SendMessage( new RenameMessage(){ Name=name }, endPoint, OnRenameTimedOut );

			Log.Add( Severity.Info, s_logSource, "Requesting device rename '{0}' to '{1}' - {2}", m_existingDeviceName, name, endPoint );

			// Step becomes RenamingDevice only after the send, so a reply delivered synchronously during
			// SendMessage would be ignored by the handler.
			Step=RenameDeviceStep.RenamingDevice;
		}

		private void m_utilitySocketHandler_MessageReceived( object sender, OSUtilityMessageReceivedEventArgs e ){
			// Only the first reply while RenamingDevice counts; later replies, or replies after a
			// timeout, cancel or disposal, are ignored.
			if( ( Step==RenameDeviceStep.RenamingDevice )
			&&( !m_isDisposed ) ){
				// A reply of any other message type is treated as a failed rename.
				if( e.Message is AcknowledgementMessage ){
					var ackMessage=(AcknowledgementMessage)e.Message;

					if( ( ackMessage.ErrorCode==OSError.Success ) ){
						FinishStep( Severity.Info, RenameDeviceStep.Completed, "Renamed device '{0}' to '{1}'", m_existingDeviceName, Name );
					}else{
						FinishStep( Severity.Error, RenameDeviceStep.Error, "Failed to rename device '{0}' - {1}", m_existingDeviceName, ackMessage.ErrorCode );
					}
				}else{
					FinishStep( Severity.Error, RenameDeviceStep.Error, "Failed to rename device '{0}' - Unknown message response", m_existingDeviceName );
				}
			}
		}

		/// <summary>
		/// Off the dispatcher thread, the method re-queues itself there and returns, so the Step
		/// check runs on that thread; a timeout arriving after a reply has already moved Step on is
		/// ignored.
		/// </summary>
		private void OnRenameTimedOut(){
			if( !m_isDisposed ){
				if( ( !m_dispatcher.CheckAccess() ) ){
					m_dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)OnRenameTimedOut );
				}else{
					if( ( Step==RenameDeviceStep.RenamingDevice ) ){
						FinishStep( Severity.Warning, RenameDeviceStep.TimedOut, "Timed out waiting for device rename response: {0}", m_existingDeviceName );
					}
				}
			}
		}

		private void FinishStep( Severity severity, RenameDeviceStep step, string description, params object[] values ){
			Log.Add( severity, s_logSource, description, values );

			bool successful;

			// Only Info counts as success; for example, the Warning used on timeout passes false
			// to the callback. Critical throws NotSupportedException before the callback runs or
			// Step changes.
			switch( severity ){
				case Severity.Info:
					successful=true;
					break;
				case Severity.Debug:
				case Severity.Warning:
				case Severity.Error:
					successful=false;
					break;
				case Severity.Critical: throw new NotSupportedException();
				default: throw new UnexpectedEnumValueException( "severity", (int)severity, typeof( Severity ) );
			}

			// The callback runs before Step changes, so a handler reading Step still sees RenamingDevice.
			m_onCompleted( successful );

			Step=step;
		}

		/// <summary>
		/// Cancel sets Error without calling the completion callback, so the caller is not
		/// notified through it.
		/// </summary>
		void IEthernetDeviceOperation.Cancel(){
			Log.Add( Severity.Error, s_logSource, "Cancelled rename of device '{0}'", m_existingDeviceName );

			Step=RenameDeviceStep.Error;
		}

	}
}

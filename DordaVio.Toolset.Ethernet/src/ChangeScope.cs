/*
 * Runs a supplied action when disposed, so a using block around a batch of changes signals their
 * completion at its end; a null action is skipped.
 */
using System;

namespace DordaVio.Toolset.Ethernet{
	public sealed class ChangeScope:IDisposable{
		private readonly Action m_onChangeScopeCompleted;

		public ChangeScope( Action onChangeScopeCompleted ){
			m_onChangeScopeCompleted=onChangeScopeCompleted;
		}

		public void Dispose(){
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		public void Dispose( bool disposing ){
			if( disposing ){
				if( ( m_onChangeScopeCompleted!=null ) ){
					m_onChangeScopeCompleted();
				}
			}
		}
	}
}

using System;

namespace DordaVio.DataAccess
{
	public sealed partial class PdsFileReader
	{
		/// <summary>
		/// Opens a data file; a file already open is closed first.
		/// </summary>
		/// <exception cref="DataAccessException">The file is missing, or is not a data file.</exception>
		public unsafe void Open(string path)
		{
			if (String.IsNullOrEmpty(path))
			{
				throw new ArgumentNullException("path");
			}
			this.Close();

			CInternalPdsFileReader* pFileReader = CInternalPdsFileReader.Create();
			InternalPdsReaderInterfaces* pInterfaces;
			int hr = pFileReader->Open(path, out pInterfaces);
			if (hr < 0)
			{
				CInternalPdsFileReader.Delete(pFileReader);
				throw ErrorHandler.GetExceptionForHResult(hr);
			}

			m_pPdsFileReader = pFileReader;
			m_pdsReader.SetInterfaces(pInterfaces);
			m_pdsModify.SetInterfaces(pInterfaces);
		}

		/// <summary>
		/// Closes the file, saving the changes made through <see cref="Modify"/>.
		/// </summary>
		public unsafe void Close()
		{
			if (m_pPdsFileReader == null)
			{
				return;
			}

			// The wrappers let go of the native interfaces before the native reader frees them.
			m_pdsReader.SetInterfaces(null);
			m_pdsModify.SetInterfaces(null);
			CInternalPdsFileReader* pFileReader = m_pPdsFileReader;
			m_pPdsFileReader = null;
			int hr = pFileReader->Close();
			CInternalPdsFileReader.Delete(pFileReader);
			if (hr < 0)
			{
				throw ErrorHandler.GetExceptionForHResult(hr);
			}
		}
	}
}

using System;
using System.Collections.Generic;

namespace DordaVio.DataAccess
{
	/// <summary>
	/// Defines channels, groups and blobs, and creates data files holding them (or adds them to
	/// existing files) for writing.
	/// </summary>
	public sealed unsafe class PdsFileCreator : DAECreator
	{
		private CInternalDAECreator* m_pCreator;
		// The writers handed out; they are closed with the creator.
		private readonly List<PdsFileWriter> m_writers = new List<PdsFileWriter>();

		public PdsFileCreator()
		{
			m_pCreator = CInternalDAECreator.Create();
		}

		/// <summary>
		/// Gets how long opening a file waits while another writer holds it.
		/// </summary>
		public static TimeSpan Timeout
		{
			get { return PdsFileReader.Timeout; }
		}

		/// <summary>
		/// Creates a file (replacing one of that name) with the channels, groups and blobs defined so far.
		/// </summary>
		/// <exception cref="LockTimeoutDataAccessException">Another writer holds the file.</exception>
		public PdsFileWriter CreatePdsFile(string path, bool isLittleEndian)
		{
			if (String.IsNullOrEmpty(path))
			{
				throw new ArgumentNullException("path");
			}
			CInternalPdsFileWriter* pWriter;
			Check(Creator->CreatePdsFile(path, isLittleEndian, out pWriter));
			return AddWriter(new PdsFileWriter(pWriter));
		}

		/// <summary>
		/// Opens a file for adding data; the defined channels and groups it lacks are added to it.
		/// </summary>
		/// <exception cref="LockTimeoutDataAccessException">Another writer holds the file.</exception>
		public PdsFileWriter OpenExistingPdsFile(string path)
		{
			return OpenExistingPdsFile(path, null);
		}

		public PdsFileWriter OpenExistingPdsFile(string path, bool isLittleEndian)
		{
			return OpenExistingPdsFile(path, (bool?)isLittleEndian);
		}

		private PdsFileWriter OpenExistingPdsFile(string path, bool? isLittleEndian)
		{
			if (String.IsNullOrEmpty(path))
			{
				throw new ArgumentNullException("path");
			}
			CInternalPdsFileWriter* pWriter;
			Check(Creator->OpenExistingPdsFile(path, isLittleEndian, out pWriter));
			return AddWriter(new PdsFileWriter(pWriter));
		}

		/// <summary>
		/// Reads the outing information of a file.
		/// </summary>
		public PdsOutingInformation GetOutingInformation(string path)
		{
			if (String.IsNullOrEmpty(path))
			{
				throw new ArgumentNullException("path");
			}
			Dictionary<string, string> properties;
			Check(Creator->GetOutingInformation(path, out properties));
			return new OutingInformation(properties, false).ToPdsOutingInformation();
		}

		protected override CInternalDAECreator* GetCreator()
		{
			return m_pCreator;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				foreach (PdsFileWriter writer in m_writers)
				{
					writer.Dispose();
				}
				m_writers.Clear();
			}
			if (m_pCreator != null)
			{
				CInternalDAECreator.Delete(m_pCreator);
				m_pCreator = null;
			}
			base.Dispose(disposing);
		}

		private CInternalDAECreator* Creator
		{
			get
			{
				if (m_pCreator == null)
				{
					throw new ObjectDisposedException("PdsFileCreator");
				}
				return m_pCreator;
			}
		}

		private PdsFileWriter AddWriter(PdsFileWriter writer)
		{
			m_writers.RemoveAll(w => w.IsDisposed);
			m_writers.Add(writer);
			return writer;
		}
	}
}

#region Using Directives

using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;

using DordaVio.Diagnostics;
using DordaVio.Toolset.Telemetry.Service.DecodeEngines;

#endregion // Using Directives

namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
  /// <summary>
  /// Record of Disabled Remote Radios
  /// </summary>
  internal sealed class DisabledRemoteRadiosDataSet
        : IDisposable
  {
    #region Fields

    private bool                               m_isDirty;
    private const String                       s_logSource       = "DisabledRemoteRadiosDataSet";
    private ObservableCollection<String>       m_disabledRadios  = new ObservableCollection<String>();
    private static readonly String             s_persistenceFilePath =
      ApplicationDetails.GetHiddenFileLocation("DisabledRemoteRadios.bin");
    private const Int32                        s_currentVersion      = 1;

    #endregion // Fields

    #region *Structors

    /// <summary>
    /// Open and initializes the <see cref="DisabledRemoteRadiosDataSet"/>
    /// </summary>
    /// <returns>Initialized <see cref="DisabledRemoteRadiosDataSet"/> object</returns>
    public static DisabledRemoteRadiosDataSet Open()
    {
      return new DisabledRemoteRadiosDataSet();
    }

    /// <summary>
    /// Load runs before the change handler is attached, so entries read from disk never mark the
    /// set dirty; only later edits cause a save.
    /// </summary>
    private DisabledRemoteRadiosDataSet()
    {
      // Load the disabled Radios from the disk
      Load();

      // Keep track of changes
      this.m_disabledRadios.CollectionChanged += m_disabledRadios_CollectionChanged;
    }

    /// <summary>
    /// Releases the data set, saving any changes
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this); 
    }

    /// <summary>
    /// Saves the disabled radios if they have changed
    /// </summary>
    /// <param name="disposing">clean up managed objects</param>
    private void Dispose(Boolean disposing)
    {
      // Save the Disabled Radios
      if (disposing && m_isDirty)
        Save();
    }

    #endregion // *Structors

    #region Properties

    /// <summary>
    /// Gets the list of disabled remote radio addresses
    /// </summary>
    public ObservableCollection<String> DisabledRadios
    {
      get { return m_disabledRadios; }
    }

    #endregion // Properties

    /// <summary>
    /// Load the disabled remote radios
    /// </summary>
    private void Load()
    {
      try
      {
        using (FileStream fs = File.OpenRead(s_persistenceFilePath))
        {
          // Encoding.Default must match the writer in Save for the stored strings to read back
          // unchanged.
          using (BinaryReader br = new BinaryReader(fs, Encoding.Default, true))
          {
            Int32 version = br.ReadInt32();
            // Files with an unknown version leave the list empty and are not logged. Nothing is
            // saved back unless the list is edited.
            if (version < 1 || version > s_currentVersion)
            {
              return;
            }             

            // Records are length-prefixed strings read up to the end of the file. A cut-off last
            // record throws EndOfStreamException, an IOException, and the entries read before it
            // stay in the list.
            while (fs.Position < fs.Length)
            {
              String address = br.ReadString();
              DisabledRadios.Add(address);
            }
          }
        }

        // Log it
        Log.Add(Severity.Debug, s_logSource, "Loaded '{0}'", s_persistenceFilePath);
      }
      catch (IOException ex)
      {
        Log.Add(Severity.Error, s_logSource,
          "Failed to open '{0}': {1}", s_persistenceFilePath, ex.Message);
      }
    }

    /// <summary>
    /// Save the disabled remote radios
    /// </summary>
    private void Save()
    {
      try
      {
        // File.OpenWrite keeps the old file contents, so the stream is cut to the written length
        // below; otherwise a shorter list would leave stale records at the end.
        using (FileStream fs = File.OpenWrite(s_persistenceFilePath))
        {
          using (BinaryWriter bw = new BinaryWriter(fs, Encoding.Default, true))
          {
            // Write the Version
            bw.Write(s_currentVersion);

            // Save the disabled radios
            var disabledRadios = from r in DisabledRadios.Distinct()
                                 where !String.IsNullOrEmpty(r)
                                 select r;

            // Write them
            foreach(String address in disabledRadios)
            {
              bw.Write(address);
            }

            // Truncate any leftover data
            fs.SetLength(fs.Position);
          }
        }

        // Log it
        Log.Add(Severity.Debug, s_logSource, "Saved '{0}'", s_persistenceFilePath);
      }
      catch (IOException ex)
      {
        Log.Add(Severity.Error, s_logSource,
          "Failed to save '{0}': {1}", s_persistenceFilePath, ex.Message);
      }
    }

    #region Event Handlers

    private void m_disabledRadios_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      // Any change sets this, even one that is later undone, so the set is then always saved on
      // disposal.
      m_isDirty = true;
    }

    #endregion // Event Handlers
  }
}

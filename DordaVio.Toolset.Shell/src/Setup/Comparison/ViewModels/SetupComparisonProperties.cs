using Newtonsoft.Json.Linq;
using DordaVio.Toolset.ViewModels;
using System;
using System.Linq;

namespace DordaVio.Toolset.Shell.Setup.Comparison.ViewModels
{
  /// <summary>
  /// this class is responsible for exposing properties from the report content of a setup
  /// </summary>
  public sealed class SetupComparisonProperties : NotifyPropertyChangedBase, ISetupComparisonProperties
  {
    #region Fields

    private const string s_isLocked = "IsLocked";
    private const string s_isLockable = "IsLockable";
    private const string s_variant = "Variant";

    #endregion Fields

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="SetupComparisonProperties"/> class.
    /// </summary>
    /// <param name="reportContent">Content of the report.</param>
    /// <param name="title">The title.</param>
    /// <param name="version">The version.</param>
    /// <param name="manufacturerVersion">The manufacturer version.</param>
    /// <param name="filePath">The file path.</param>
    /// <param name="isReadOnly">
    /// if set to <c>true</c> [is read only].
    /// </param>
    /// <exception cref="ArgumentNullException">title</exception>
    /// <exception cref="ArgumentNullException">filePath</exception>
    public SetupComparisonProperties(JObject reportContent, string title, int version, int manufacturerVersion, string filePath, bool isReadOnly)
    {
      #region Pre-condition checks

      if (reportContent == null)
      {
        throw new ArgumentNullException("reportContent");
      }

      if (string.IsNullOrEmpty(title))
      {
        throw new ArgumentNullException("title");
      }

      if (string.IsNullOrEmpty(filePath))
      {
        throw new ArgumentNullException("filePath");
      }

      #endregion Pre-condition checks

      ReportContent = reportContent;
      Name = title;

      Version = version;
      ManufacturerVersion = manufacturerVersion;

      FilePath = filePath;
      IsReadOnly = isReadOnly;

      // Single throws if the property is missing or duplicated, so the report content must contain
      // exactly one Variant, IsLocked and IsLockable.
      Variant = reportContent.Properties().Single(p => p.Name.Equals(s_variant)).Value.Value<string>();
      var isLocked = reportContent.Properties().Single(p => p.Name.Equals(s_isLocked)).Value.Value<bool>();
      var isLockable = reportContent.Properties().Single(p => p.Name.Equals(s_isLockable)).Value.Value<bool>();
      // A locked setup must also be lockable; any other combination is rejected.
      if (isLocked && !isLockable)
      {
        throw new ArgumentException("'reportContent' cannot be non-lockable and locked");
      }

      IsLocked = isLocked;
      // True only for a setup that could be locked but currently is not, e.g. isLockable true and
      // isLocked false.
      IsLockableAndUnlocked = isLockable && !IsLocked;
    }

    #endregion Constructors

    #region Properties

    public string Name { get; }

    /// <summary>
    /// The version suffix is shown only when there is history, e.g. Name alone when both versions
    /// are 0.
    /// </summary>
    public string Title => HasVersionHistory ? $"{Name} ({VersionControlViewModel.GetDisplayVersion(Version, ManufacturerVersion)})" : Name;

    public string Variant { get; }
    public int Version { get; }
    public int ManufacturerVersion { get; }

    public string FilePath { get; }

    public JObject ReportContent { get; }

    public bool IsLocked { get; }

    public bool IsLockableAndUnlocked { get; }

    public bool IsReadOnly { get; }

    /// <summary>
    /// Either counter above zero is enough to count as history.
    /// </summary>
    public bool HasVersionHistory => Version > 0 || ManufacturerVersion > 0;

    #endregion Properties
  }
}

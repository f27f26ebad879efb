using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media;
using DordaVio.Toolset;

namespace DordaVio.Toolset.Setups.Channels {
  /// <summary>Defines a set of colors to be used with bit fields.</summary>
  /// <remarks>The colors listed here are used to color various components of the UI when displaying bit fields visually.</remarks>
  [System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
  public static class BitFieldColors {
    /// <summary>Gets the default color applied to bit fields in case their state is unknown.</summary>
    /// <value>Default is <c>LightGray</c>.</value>
    public static Color Default {
      // Several states share a colour, so a colour alone does not identify the state: Gray covers
      // disconnected, off, inactive and disabled; LimeGreen covers ok, active, enabled, available
      // and yes.
      get { return Colors.LightGray; }
    }

    /// <summary>Gets the color applied to bit fields and other elements in an Ok (green) state.</summary>
    /// <value>Default is <c>LimeGreen</c>.</value>
    public static Color Ok {
      get { return Colors.LimeGreen; }
    }

    /// <summary>Gets the color applied to bit fields and other elements in an error (red) state.</summary>
    /// <value>Default is <c>Red</c>.</value>
    public static Color Error {
      get { return Colors.Red; }
    }

    /// <summary>Gets the color applied to bit fields and other elements in a disconnected state.</summary>
    /// <value>Default is <c>Gray</c>.</value>
    public static Color Disconnected {
      get { return Colors.Gray; }
    }

    /// <summary>Gets the color applied to bit fields and other elements in a connected state.</summary>
    /// <value>Default is <c>CornflowerBlue</c>.</value>
    public static Color Connected {
      get { return Colors.CornflowerBlue; }
    }

    /// <summary>Gets the color applied to bit fields and other elements in an Off state.</summary>
    /// <value>Default is <c>Gray</c>.</value>
    public static Color Off {
      get { return Colors.Gray; }
    }

    /// <summary>Gets the color applied to bit fields and other elements in an On state.</summary>
    /// <value>Default is <c>CornflowerBlue</c>.</value>
    public static Color On {
      get { return Colors.CornflowerBlue; }
    }

    /// <summary>Gets the color applied to bit fields and other elements in an Automatic state.</summary>
    /// <value>Default is <c>CornflowerBlue</c>.</value>
    public static Color Automatic {
      get { return Colors.CornflowerBlue; }
    }

    /// <summary>Gets the color applied to bit fields and other elements in an Manual state.</summary>
    /// <value>Default is <c>Purple</c>.</value>
    public static Color Manual {
      get { return Colors.Purple; }
    }

    /// <summary>Gets the color applied to bit fields and other elements in an Inactive state.</summary>
    /// <value>Default is <c>Gray</c>.</value>
    public static Color Inactive {
      get { return Colors.Gray; }
    }

    /// <summary>Gets the color applied to bit fields and other elements in an Active state.</summary>
    /// <value>Default is <c>LimeGreen</c>.</value>
    public static Color Active {
      get { return Colors.LimeGreen; }
    }

    /// <summary>Gets the color applied to bit fields and other elements in an Disabled state.</summary>
    /// <value>Default is <c>Gray</c>.</value>
    public static Color Disabled {
      get { return Colors.Gray; }
    }

    /// <summary>Gets the color applied to bit fields and other elements in an Enabled state.</summary>
    /// <value>Default is <c>LimeGreen</c>.</value>
    public static Color Enabled {
      get { return Colors.LimeGreen; }
    }

    /// <summary>Gets the color applied to bit fields and other elements in an Available state.</summary>
    /// <value>Default is <c>LimeGreen</c>.</value>
    public static Color Available {
      get { return Colors.LimeGreen; }
    }

    /// <summary>Gets the color applied to bit fields and other elements in an Busy state.</summary>
    /// <value>Default is <c>Orange</c>.</value>
    public static Color Busy {
      get { return Colors.Orange; }
    }

    /// <summary>Gets the color applied to bit fields and other elements in an Yes state.</summary>
    /// <value>Default is <c>LimeGreen</c>.</value>
    public static Color Yes {
      get { return Colors.LimeGreen; }
    }

    /// <summary>Gets the color applied to bit fields and other elements in an No state.</summary>
    /// <value>Default is <c>Red</c>.</value>
    public static Color No {
      get { return Colors.Red; }
    }

    /// <summary>
    /// The Multi colours are distinct from one another and give a fixed order of colours for values
    /// with more than two states.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Multi")]
    public static Color Multi1 {
      get { return Colors.Purple; }
    }

    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Multi")]
    public static Color Multi2 {
      get { return Colors.DeepPink; }
    }

    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Multi")]
    public static Color Multi3 {
      get { return Colors.Indigo; }
    }

    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Multi")]
    public static Color Multi4 {
      get { return Colors.LightYellow; }
    }

    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Multi")]
    public static Color Multi5 {
      get { return Colors.MidnightBlue; }
    }

    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Multi")]
    public static Color Multi6 {
      get { return Colors.Thistle; }
    }

    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Multi")]
    public static Color Multi7 {
      get { return Colors.Chartreuse; }
    }
  }
}

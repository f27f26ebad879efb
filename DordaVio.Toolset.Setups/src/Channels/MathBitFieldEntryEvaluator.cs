using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Windows;
using DordaVio;
using DordaVio.Calibration;

namespace DordaVio.Toolset.Setups.Channels
{
  /// <summary>
  /// Abstract base class for any evaluator based on evaluation of one or more <see cref="MathBitFieldEntry"/> instances.
  /// </summary>
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
  public abstract class MathBitFieldEntryEvaluator : SetupElement
  {
    /// <summary>
    /// Version written ahead of the base element state; readers accept this version or any older
    /// one.
    /// </summary>
    private const int s_currentVersion = 1;

    /// <summary>
    /// Gets the <see cref="ChannelKey"/> values that serve as inputs to this evaluator.
    /// </summary>
    protected abstract IEnumerable<ChannelKey> ChannelInputs
    {
      get;
    }

    /// <summary>
    /// Builds an evaluation tree for this <see cref="MathBitFieldEntryEvaluator"/> instance.
    /// </summary>
    /// <returns>The <see cref="MathNode"/> for the function.</returns>
    protected abstract MathNode BuildEvaluationTree();

    /// <summary>
    /// Initializes this <see cref="MathBitFieldEntryEvaluator"/> instance.
    /// </summary>
    protected MathBitFieldEntryEvaluator()
    {
      // intentionally empty
    }

    /// <summary>
    /// Deserializes the state of this <see cref="MathBitFieldEntryEvaluator"/> instance from the
    /// supplied <paramref name="reader"/>.
    /// </summary>
    /// <param name="reader">The <see cref="T:System.IO.BinaryReader"/> to use for deserialization.</param>
    /// <exception cref="T:System.IO.IOException">If the serialized data is invalid.</exception>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override void Deserialize(BinaryReader reader)
    {
      int version = reader.ReadInt32();

      // Older versions fall through to the same reading code, so any future format change must
      // keep reading version 1 data.
      if (version > s_currentVersion)
      {
        throw new IOException(PersistenceVersionTooNew);
      }
      base.Deserialize(reader);
    }

    /// <summary>
    /// Serializes the state of this <see cref="MathBitFieldEntryEvaluator"/> instance to the
    /// supplied <paramref name="writer"/>.
    /// </summary>
    /// <param name="writer">The <see cref="T:System.IO.BinaryWriter"/> to use to serialize.</param>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override void Serialize(BinaryWriter writer)
    {
      // The version must be written before the base state because Deserialize reads it first.
      writer.Write(s_currentVersion);
      base.Serialize(writer);
    }

    /// <summary>
    /// Gets the <see cref="ChannelKey"/> values that serve as inputs to this evaluator.
    /// </summary>
    /// <returns>The <see cref="ChannelKey"/> inputs.</returns>
    internal IEnumerable<ChannelKey> GetChannelInputs()
    {
      return ChannelInputs;
    }

    /// <summary>
    /// Occurs when the inputs to the evaluator have changed.
    /// </summary>
    public event EventHandler InputsChanged;

    /// <summary>
    /// Raises the <see cref="InputsChanged"/> event.
    /// </summary>
    /// <param name="e">An <see cref="EventArgs"/> instance that contains the event data.</param>
    protected virtual void OnInputsChanged(EventArgs e)
    {
      // Subscribers are notified before the parent refresh, so they see the change before the
      // parent entry updates its inputs.
      if (InputsChanged != null)
      {
        InputsChanged(this, e);
      }
      // The parent is expected to be a MathBitFieldEntry; with no parent or another parent type
      // the cast gives null and UpdateInputs throws.
      var calibratedBitField = (Parent as MathBitFieldEntry);
      calibratedBitField.UpdateInputs();
    }

    /// <summary>
    /// Internal wrapper around <see cref="BuildEvaluationTree()"/> to facilitate unit testing.
    /// </summary>
    /// <returns>The <see cref="MathNode"/> for the function.</returns>
    [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
    internal MathNode GetEvaluationTree()
    {
      return BuildEvaluationTree();
    }
  }
}

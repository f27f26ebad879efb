/*
 * A bit-field entry whose evaluation strategy follows its evaluation type. Setting the type builds
 * a matching evaluator (bitwise, threshold or none), and both values live in static smart
 * properties keyed by the entry. Serialize writes a version number, the base data, the type and
 * then the evaluator. Deserialize reads them back in the same order, rebuilding the evaluator from
 * the type before it reads the evaluator's data.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
namespace DordaVio.Toolset.Setups.Channels {
  /// <summary>
  /// An entry in a BitField that is evaluated using values in the rest of the setup.
  /// </summary>
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
  public class MathBitFieldEntry: BitFieldEntry {
    /// <summary>
    /// Written first by Serialize. Deserialize rejects any stream with a larger number, so streams
    /// at version 1 or below are accepted.
    /// </summary>
    private const int s_currentVersion = 1;

    /// <summary>
    /// A new entry starts with type None and a null evaluator.
    /// </summary>
    internal MathBitFieldEntry() {
      s_evaluationType.SetValue(this, MathBitFieldEntryEvaluationType.None);
      this.CreateEvaluator(MathBitFieldEntryEvaluationType.None);
    }
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override void Deserialize(BinaryReader reader) {
      int version = reader.ReadInt32();
      if (version > s_currentVersion) {
        throw new IOException(PersistenceVersionTooNew);
      }
      base.Deserialize(reader);
      s_evaluationType.Read(this, reader);
      // The type was read just before, so an evaluator matching it exists before the evaluator
      // data is read, mirroring the write order in Serialize.
      CreateEvaluator(s_evaluationType.GetValue(this));
      s_evaluator.Read(this, reader);
    }
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override void Serialize(BinaryWriter writer) {
      writer.Write(s_currentVersion);
      base.Serialize(writer);
      s_evaluationType.Write(this, writer);
      s_evaluator.Write(this, writer);
    }
    /// <summary>
    /// Gets or sets how this entry will be evaluated.
    /// </summary>
    public MathBitFieldEntryEvaluationType EvaluationType {
      get { return s_evaluationType.GetValue(this); }
      set {
        // An entry locked by its parent cannot change type, even to the value it already has.
        if (LockedByParent) {
          throw new NotEditableException();
        }
        if (s_evaluationType.GetValue(this) != value) {
          // Replacing the evaluator and storing the type share one undo token. An out-of-range
          // value throws in CreateEvaluator before the type is stored.
          using (GetUndoToken(ChannelResources.SetEvaluationTypeUndoToken)) {
            CreateEvaluator(value);
            s_evaluationType.SetValue(this, value);
          }
        }
      }
    }
    private static readonly SmartProperty<MathBitFieldEntryEvaluationType, MathBitFieldEntry> s_evaluationType = SetupElement.CreateProperty(
      (MathBitFieldEntry bitFieldEntry) => bitFieldEntry.EvaluationType,
      new EnumData<MathBitFieldEntry, MathBitFieldEntryEvaluationType>(
        (MathBitFieldEntry bitFieldEntry, MathBitFieldEntryEvaluationType evaluationType) => {
          // Change callback for the type property, which raises EvaluationTypeChanged.
          bitFieldEntry.OnEvaluationTypeChanged(EventArgs.Empty);
        })
    );
    /// <summary>
    /// Fires when the <see cref="EvaluationType"/> changes.
    /// </summary>
    public event EventHandler EvaluationTypeChanged;
    /// <summary>
    /// Raises the <see cref="EvaluationTypeChanged"/> event.
    /// </summary>
    /// <param name="e">The arguments for the event.</param>
    protected virtual void OnEvaluationTypeChanged(EventArgs e) {
      if (EvaluationTypeChanged != null) {
        EvaluationTypeChanged(this, e);
      }
    }
    private void CreateEvaluator(MathBitFieldEntryEvaluationType type) {
      switch (type) {
        case MathBitFieldEntryEvaluationType.Bitwise:
          s_evaluator.SetValue(this, new BitwiseEvaluator());
          break;
        case MathBitFieldEntryEvaluationType.Threshold:
          s_evaluator.SetValue(this, new ThresholdEvaluator());
          break;
        case MathBitFieldEntryEvaluationType.None:
          s_evaluator.SetValue(this, null);
          break;
        default:
          // Any enum value other than the three handled ones, including a cast integer, is
          // rejected here.
          throw new UnexpectedEnumValueException("type", (int)type, typeof(MathBitFieldEntryEvaluationType));
      }
    }

    /// <summary>
    /// Requires the parent to be a BitField whose own parent is a MathBitFieldChannel; otherwise a
    /// cast yields null and the call throws NullReferenceException.
    /// </summary>
    internal void UpdateInputs() {
      ((Parent as BitField).Parent as MathBitFieldChannel).UpdateInputs();
    }

    /// <summary>
    /// Gets the evaluator for this entry.
    /// </summary>
    public MathBitFieldEntryEvaluator Evaluator {
      // Null while the evaluation type is None.
      get { return s_evaluator.GetValue(this); }
    }
    private static readonly SmartProperty<MathBitFieldEntryEvaluator, MathBitFieldEntry> s_evaluator = SetupElement.CreateProperty(
      (MathBitFieldEntry bitFieldEntry) => bitFieldEntry.Evaluator,
      new SetupElementData<MathBitFieldEntry, MathBitFieldEntryEvaluator>()
    );
  }
}

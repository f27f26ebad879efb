/*
 * Turns one Alarm into display strings for the comparison view. The base constructors run first:
 * they reject a null alarm and record its enabled and locked state. Populate then fills every text
 * property and the qualifier list once. The main condition and each extra qualifier go through
 * RenderQualifierAsString, which picks one of three quoted layouts by source type. Times are shown
 * in seconds, and most texts are built from ComparisonResources formats under the current culture,
 * so the output follows the UI culture.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;

using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Alarms;

namespace DordaVio.Toolset.Setups.Comparison
{
   /// <summary>
   /// Obsolete: moved to DordaVio.Toolset.Metadata.Core.
   /// </summary>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public sealed class AlarmRenderer : EnableableSetupElementRenderer
   {
      /// <summary>
      /// Shared by every instance and bound to QualifierOperand, so it turns any operand value into
      /// its display label without holding per-alarm state.
      /// </summary>
      private static readonly EnumLabelConverter s_operandEnumLabelConverter = new EnumLabelConverter {EnumType = typeof(QualifierOperand)};
      /// <summary>
      /// Filled only by Populate, one string per alarm qualifier in the alarm's order, and exposed
      /// read-only through Qualifiers.
      /// </summary>
      private readonly Collection<string> m_qualifiers = new Collection<string>();

      #region Construction

      internal AlarmRenderer(Alarm alarm)
         : base(alarm)
      {
         Populate(alarm);
      }

      #endregion

      #region Properties

      /// <summary>
      /// Description of acknowledgement.
      /// </summary>
      public string Acknowledgement
      {
         get;
         private set;
      }


      ///<summary>
      /// The complete condition description.
      ///</summary>
      public string Condition
      {
         get;
         private set;
      }

      ///<summary>
      /// The channel to display.
      ///</summary>
      public string DisplayChannel
      {
         get;
         private set;
      }

      /// <summary>
      /// The long text of the alarm.
      /// </summary>
      public string LongText
      {
         get;
         private set;
      }

      ///<summary>
      /// The guard time is the time during which the alarm will remain non-retriggerable after acknowledgement.
      ///</summary>
      public string RetriggerGuardTime
      {
         get;
         private set;
      }

      /// <summary>
      /// The short text of the alarm.
      /// </summary>
      public string ShortText
      {
         get;
         private set;
      }

      /// <summary>
      /// List of all qualifiers.
      /// </summary>
      public System.Collections.Generic.IEnumerable<string> Qualifiers
      {
         get { return m_qualifiers; }
      }

      #endregion

      #region Methods

      private void Populate(Alarm alarm)
      {
         // Identity and display name both come from the alarm name, so two alarms with the same
         // name give renderers with equal Identifier values.
         Identifier = alarm.Name;
         Name = alarm.Name;

         // Construct Acknowledgement string
         string ack = alarm.AllowAcknowledgement ? ComparisonResources.Allowed : ComparisonResources.NotAllowed;
         // With threshold adjustment, the allowed/not-allowed word is embedded in a longer format
         // together with the formatted adjustment; otherwise it stands alone.
         if (alarm.AdjustThreshold)
            ack = String.Format(CultureInfo.CurrentCulture, ComparisonResources.AlarmAcknowledgementThresholdFormat, ack, ComparisonFormatter.Format(alarm.ThresholdAdjustment));

         Acknowledgement = ack;

         // Construct Condition string
         string condition = RenderQualifierAsString(alarm.Condition);
         // TotalSeconds keeps fractions, so a 1500 ms guard time is passed as 1.5 and printed with
         // the current culture's decimal separator.
         string guardtime = String.Format(CultureInfo.CurrentCulture, ComparisonResources.TimeInSecondsFormat, alarm.GuardTime.TotalSeconds);
         Condition = String.Format(CultureInfo.CurrentCulture, ComparisonResources.AlarmConditionWithTimespanFormat, condition, guardtime);

         // Construct Display Channel string
         string dispChUnit = alarm.DisplayChannelQuantity != Quantity.None
                              ? UnitsDatabase.Instance.UnitAbbr(alarm.DisplayChannelQuantity, alarm.DisplayChannelUnit)
                              : string.Empty;

         // The unit abbreviation is empty when the display channel has no quantity, so the format
         // receives an empty third argument rather than a lookup for Quantity.None.
         DisplayChannel = String.Format(CultureInfo.CurrentCulture, ComparisonResources.AlarmDisplayChannelFormat, ComparisonFormatter.Format(alarm.DisplayChannel), alarm.DisplayChannelDps, dispChUnit);

         LongText = alarm.LongText;
         RetriggerGuardTime = String.Format(CultureInfo.CurrentCulture, ComparisonResources.TimeInSecondsFormat, alarm.RetriggerGuardTime.TotalSeconds);
         ShortText = alarm.ShortText;

         // Construct Qualifiers
         foreach (AlarmQualifier qualifier in alarm.Qualifiers)
         {
            // Each extra qualifier uses the same layout as the main condition, but without the
            // guard time.
            string qualifierString = RenderQualifierAsString(qualifier);
            m_qualifiers.Add(qualifierString);
         }
      }

      private static string RenderQualifierAsString(AlarmQualifier qualifier)
      {
         // Every case below either assigns this or throws, so the empty start value is never
         // returned.
         string renderedQualifier = string.Empty;
         string sourceString = ComparisonFormatter.Format(qualifier.Source);
         string operandString = (string)s_operandEnumLabelConverter.Convert(qualifier.Operand, typeof(string), null, CultureInfo.CurrentCulture);

         switch (qualifier.SourceType)
         {
            case QualifierSourceType.Channel:
               // Channel source: the quoted source, the operand label, then the numeric value
               // formatted with its user unit.
               renderedQualifier = String.Format(CultureInfo.CurrentCulture, "\"{0}\" {1} {2}", sourceString, operandString, ComparisonFormatter.Format(qualifier.Value, qualifier.UserUnit));

               break;
            case QualifierSourceType.BitFieldChannel:
               // Bit field source: the Field resource word sits between the quoted source and the
               // quoted bit field name, and the compared text value is quoted too.
               renderedQualifier = String.Format(CultureInfo.CurrentCulture, "\"{0}\" {1} \"{2}\" {3} \"{4}\"", sourceString, ComparisonResources.Field, qualifier.BitField, operandString, qualifier.StringValue);
               break;
            case QualifierSourceType.SystemStatus:
               renderedQualifier = String.Format(CultureInfo.CurrentCulture, "\"{0}\" {1} \"{2}\"", sourceString, operandString, qualifier.StringValue);
               break;
            default:
               // Any SourceType outside these three aborts rendering of the whole alarm.
               throw new UnexpectedEnumValueException("qualifier.SourceType", (int)qualifier.SourceType, typeof(QualifierSourceType));
         }

         return renderedQualifier;
      }
      #endregion
   }
}

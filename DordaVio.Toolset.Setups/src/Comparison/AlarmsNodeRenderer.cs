/*
 * Renders an alarms node as text, with one AlarmRenderer child for each alarm. A node whose lock
 * flag, copied from LockedByParent by the base constructor, is set gets no text and no children.
 * Otherwise the acknowledgement and rate texts come from the node settings, and the alarm list
 * becomes a numbered priority text.
 */
using System;
using System.Globalization;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Alarms;

namespace DordaVio.Toolset.Setups.Comparison
{
   /// <summary>
   /// Obsolete: moved to DordaVio.Toolset.Metadata.Core.
   /// </summary>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public sealed class AlarmsNodeRenderer : SetupNodeRenderer
   {
      #region Construction

      internal AlarmsNodeRenderer(AlarmsNode node, string hash)
         : base(node, hash)
      {
         // When locked, Acknowledgement, EvaluationRate and Priorities all stay null and Children
         // stays empty.
         if (!IsLocked)
         {
            Populate(node);
         }
      }

      #endregion

      #region Properties

      /// <summary>
      /// Description of Acknowledgement task.
      /// </summary>
      public string Acknowledgement
      {
         get;
         private set;
      }

      ///<summary>
      /// How often alarms are evaluated.
      ///</summary>
      public string EvaluationRate
      {
         get;
         private set;
      }

      /// <summary>
      /// List of all alarms, in priority order.
      /// </summary>
      public string Priorities
      {
         get;
         private set;
      }
      #endregion

      #region Implementation

      private void Populate(AlarmsNode node)
      {
         AlarmsSettings settings = node.Settings;
      
         // Null settings leave Acknowledgement and EvaluationRate null; the alarms are still
         // listed.
         if (settings != null)
         {
            // Construct Acknowledgement string
            if (settings.Acknowledge != null)
            {
               Acknowledgement = String.Format(CultureInfo.CurrentCulture, ComparisonResources.AlarmAcknowledgementFormat,
                  settings.AcknowledgeOperation, settings.Acknowledge.Name);
            }

            EvaluationRate = ComparisonFormatter.FormatRate(settings.Rate);
         }

         Priorities = string.Empty;
         // Numbering starts at 1 and follows the order of node.Alarms, so alarms A and B give "1 -
         // A\n2 - B\n", with a newline after the last entry too.
         int priority = 1;
         foreach (Alarm alarm in node.Alarms)
         {
            Priorities += String.Format(CultureInfo.InvariantCulture, "{0} - {1}\n", priority, alarm.Name);
            Children.Add(new AlarmRenderer(alarm));
            priority++;
         }
      }

      #endregion

   }
}

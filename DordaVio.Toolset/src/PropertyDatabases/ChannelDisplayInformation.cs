using System;
using System.Runtime.Serialization;
using System.Windows.Media;

namespace DordaVio.Toolset.PropertyDatabases
{
    /// <summary>
    /// How a channel is shown: its unit, scale, colour, decimal places and alarm limits, and
    /// whether it is a diagnostic or hidden channel.
    /// </summary>
    [Serializable]
    public sealed class ChannelDisplayInformation : IChannelDisplayInformation
    {
        internal ChannelDisplayInformation(ChannelDatabase.Entry entry)
        {
            Unit = entry.Unit;
            AutoScale = entry.AutoScale;
            DisplayMinimum = entry.DisplayMinimum;
            DisplayMaximum = entry.DisplayMaximum;
            uint argb = entry.ColorArgb;
            Color = Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
            DecimalPlaces = entry.DecimalPlaces;
            AlarmEnabled = entry.AlarmEnabled;
            AlarmMinimum = entry.AlarmMinimum;
            AlarmMaximum = entry.AlarmMaximum;
            IsDiagnostic = entry.IsDiagnostic;
            IsHidden = entry.IsHidden;
        }

        private ChannelDisplayInformation(SerializationInfo info, StreamingContext context)
        {
            Unit = (Unit)info.GetInt32(nameof(Unit));
            AutoScale = info.GetBoolean(nameof(AutoScale));
            DisplayMinimum = info.GetDouble(nameof(DisplayMinimum));
            DisplayMaximum = info.GetDouble(nameof(DisplayMaximum));
            uint argb = info.GetUInt32(nameof(Color));
            Color = Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
            DecimalPlaces = info.GetInt32(nameof(DecimalPlaces));
            AlarmEnabled = info.GetBoolean(nameof(AlarmEnabled));
            AlarmMinimum = info.GetDouble(nameof(AlarmMinimum));
            AlarmMaximum = info.GetDouble(nameof(AlarmMaximum));
            IsDiagnostic = info.GetBoolean(nameof(IsDiagnostic));
            IsHidden = info.GetBoolean(nameof(IsHidden));
        }

        public Unit Unit { get; }
        public bool AutoScale { get; }
        public double DisplayMinimum { get; }
        public double DisplayMaximum { get; }
        public Color Color { get; }
        public int DecimalPlaces { get; }
        public bool AlarmEnabled { get; }
        public double AlarmMinimum { get; }
        public double AlarmMaximum { get; }
        public bool IsDiagnostic { get; }
        public bool IsHidden { get; }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException(nameof(info));

            info.AddValue(nameof(Unit), (int)Unit);
            info.AddValue(nameof(AutoScale), AutoScale);
            info.AddValue(nameof(DisplayMinimum), DisplayMinimum);
            info.AddValue(nameof(DisplayMaximum), DisplayMaximum);
            info.AddValue(nameof(Color), ChannelDatabase.ToArgb(Color));
            info.AddValue(nameof(DecimalPlaces), DecimalPlaces);
            info.AddValue(nameof(AlarmEnabled), AlarmEnabled);
            info.AddValue(nameof(AlarmMinimum), AlarmMinimum);
            info.AddValue(nameof(AlarmMaximum), AlarmMaximum);
            info.AddValue(nameof(IsDiagnostic), IsDiagnostic);
            info.AddValue(nameof(IsHidden), IsHidden);
        }
    }
}

namespace DordaVio.Toolset.Converters
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows.Data;

    /// <summary>
    /// Converts a value that equals <see cref="TrueSource"/> to <see cref="TrueTarget"/> and any
    /// other value to <see cref="FalseTarget"/>; back, <see cref="TrueTarget"/> gives
    /// <see cref="TrueSource"/> and anything else <see cref="FalseSource"/>.
    /// </summary>
    public abstract class ConditionalConverter<TSource, TTarget> : IValueConverter
    {
        protected ConditionalConverter()
        {
        }

        protected ConditionalConverter(TSource trueSource, TTarget trueTarget, TTarget falseTarget, TSource falseSource)
        {
            TrueSource = trueSource;
            TrueTarget = trueTarget;
            FalseTarget = falseTarget;
            FalseSource = falseSource;
        }

        public TSource TrueSource { get; set; }

        public TTarget TrueTarget { get; set; }

        public TTarget FalseTarget { get; set; }

        public TSource FalseSource { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is TSource source && EqualityComparer<TSource>.Default.Equals(source, TrueSource) ? TrueTarget : FalseTarget;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is TTarget target && EqualityComparer<TTarget>.Default.Equals(target, TrueTarget) ? TrueSource : FalseSource;
        }
    }
}

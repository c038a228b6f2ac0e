using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace IxviVex.UI
{
    /// <summary>
    /// Provide a base implementation for a value converter.
    /// </summary>
    /// <typeparam name="T">The Type of the IvalueConverter-derived class.</typeparam>
    public abstract class BaseValueConverter<T> : MarkupExtension, IValueConverter
        where T : class, new()
    {
        /// <summary>
        /// A single static instance of this value converter.
        /// </summary>
        private static T Converter = null;

        /// <summary>
        /// Convert value when binding from source to target.
        /// </summary>
        /// <param name="value">The source value</param>
        /// <param name="targetType">The Target Type</param>
        /// <param name="parameter">An assigned ConverterParameter value</param>
        /// <param name="culture">The Binding CultureInfo</param>
        /// <returns>An object of or convertible to TargetType</returns>
        public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        /// <summary>
        /// Convert a value when binding from the target back to the source
        /// </summary>
        /// <param name="value">The target value</param>
        /// <param name="targetType">The source type</param>
        /// <param name="parameter">An assigned ConverterParameter value</param>
        /// <param name="culture">The binding Culture</param>
        /// <returns>The Target value</returns>
        public abstract object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);

        /// <summary>
        /// Provides a markup value for the converter binding.
        /// </summary>
        /// <param name="serviceProvider">The XAML Serviceprovider</param>
        /// <returns>A single Converter instance</returns>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Converter is static in a generic class, so each T has its own single instance,
            // created on first use and then shared by every XAML reference to it. The returned T,
            // not this markup extension, becomes the binding's converter, so T should be the
            // deriving converter class itself.
            var converter = Converter;
            if (converter == null)
            {
                converter = new T();
                Converter = converter;
            }
            return converter;
        }
    }
}

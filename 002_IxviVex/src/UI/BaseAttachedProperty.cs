/*
 * Defines a WPF attached property named "Value" on a derived class, and sends each change of it to
 * one shared instance of that class. The derived class passes itself as TParent and overrides
 * OnValueChanged.
 */
using System.Windows;

namespace IxviVex.UI
{
    /// <summary>
    /// An attached property "Value" of type TProperty; a change calls OnValueChanged of the one
    /// TParent instance.
    /// </summary>
    public abstract class BaseAttachedProperty<TParent, TProperty>
        where TParent : BaseAttachedProperty<TParent, TProperty>, new()
    {
        public static TParent Instance { get; } = new TParent();

        /// <summary>
        /// Each TParent is its own closed generic owner type, so each registers its own "Value"
        /// property without clashing.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.RegisterAttached("Value", typeof(TProperty),
            typeof(BaseAttachedProperty<TParent, TProperty>), new PropertyMetadata((d, e) => Instance.OnValueChanged(d, e)));

        public static TProperty GetValue(DependencyObject d) => (TProperty)d.GetValue(ValueProperty);

        public static void SetValue(DependencyObject d, TProperty value) => d.SetValue(ValueProperty, value);

        public virtual void OnValueChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}

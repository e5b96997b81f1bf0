/*
 * Value converters and a template selector for WPF bindings, none of which keep state between
 * calls. The two bool converters only treat a boxed true as true, so null or a non-bool value
 * takes the false branch. TruthyToVisibilityConverter decides by the runtime shape of the bound
 * value. ParameterTemplateSelector reads ParameterValue.Spec.Type and returns one of its
 * XAML-assigned templates.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TorlaDor.Local.Operations;
using TorlaDor.Local.ViewModels;

namespace TorlaDor.Local.Infrastructure;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed bool true matches the pattern, so false, null or any other type gives
    /// Collapsed.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Both Hidden and Collapsed map back to false, so a Hidden state does not round-trip.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility v && v == Visibility.Visible;
}

public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Mirror of the converter above: false, null or a non-bool value gives Visible.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Returns true for both Hidden and Collapsed.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility v && v != Visibility.Visible;
}

/// <summary>
/// Collapses an output section when it has nothing to show. Handles the shapes a section's
/// target property can take — a string, a list/collection (Images, Files) or a plain object
/// (the report model) — so a section binds straight to its data with no sentinel flag.
/// </summary>
public sealed class TruthyToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Arms are tried in order. For example, "  " gives Collapsed, 0 gives Collapsed, and an empty
    /// list gives Collapsed. Only int is tested, so a long or double zero falls through to Visible.
    /// Any other object, including an enumerable that is not an ICollection, is also Visible.
    /// </summary>
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
        => value switch
        {
            string s                            => string.IsNullOrWhiteSpace(s) ? Visibility.Collapsed : Visibility.Visible,
            bool b                              => b ? Visibility.Visible : Visibility.Collapsed,
            int i                               => i != 0 ? Visibility.Visible : Visibility.Collapsed,
            System.Collections.ICollection col  => col.Count > 0 ? Visibility.Visible : Visibility.Collapsed,
            null                                => Visibility.Collapsed,
            _                                   => Visibility.Visible
        };

    /// <summary>
    /// One-way only: a TwoWay binding that writes back through this converter throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Picks a parameter editor (bool/enum/file/multiline/text) for each declarative
/// parameter of a descriptor-driven operation panel.</summary>
public sealed class ParameterTemplateSelector : DataTemplateSelector
{
    /// <summary>
    /// The XAML resource sets these templates. If one is left unassigned, SelectTemplate returns
    /// null for that parameter type.
    /// </summary>
    public DataTemplate BoolTemplate { get; set; } = null!;
    public DataTemplate EnumTemplate { get; set; } = null!;
    public DataTemplate FileTemplate { get; set; } = null!;
    public DataTemplate MultilineTemplate { get; set; } = null!;
    public DataTemplate TextTemplate { get; set; } = null!;
    public DataTemplate SignatureTemplate { get; set; } = null!;

    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        if (item is ParameterValue pv)
        {
            // Int, Double, Password, Color, PageRange and Text have no arm of their own and all
            // use TextTemplate.
            return pv.Spec.Type switch
            {
                ParameterType.Bool          => BoolTemplate,
                ParameterType.Enum          => EnumTemplate,
                ParameterType.FilePath      => FileTemplate,
                ParameterType.Signature     => SignatureTemplate,
                ParameterType.MultilineText => MultilineTemplate,
                _                           => TextTemplate
            };
        }
        // Items that are not a ParameterValue are left to the base selector.
        return base.SelectTemplate(item, container);
    }
}

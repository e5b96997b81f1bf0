/*
 * Wraps one ParameterSpec as an observable, editable value that starts at the spec's default. The
 * Is* flags let a view choose an editor by parameter type, and EnumValues is never null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorlaDor.Local.Operations;

namespace TorlaDor.Local.ViewModels;

/// <summary>One editable parameter, bound to a spec.</summary>
public partial class ParameterValue : ObservableObject
{
    [ObservableProperty] private object? _value;

    public ParameterSpec Spec { get; }

    public ParameterValue(ParameterSpec spec) { Spec = spec; _value = spec.Default; }

    public bool IsBool => Spec.Type == ParameterType.Bool;
    public bool IsEnum => Spec.Type == ParameterType.Enum;
    public bool IsFilePath => Spec.Type == ParameterType.FilePath;
    public string Label => Spec.Label;
    public string? Hint => Spec.Hint;
    public string[] EnumValues => Spec.EnumValues ?? Array.Empty<string>();
}

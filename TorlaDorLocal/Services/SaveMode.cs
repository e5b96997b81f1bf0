using TorlaDor.Local.Operations;

namespace TorlaDor.Local.Services;

/// <summary>
/// Default save behaviour. <see cref="AskEveryTime"/> prompts with a save dialog for every output
/// (the app default); <see cref="UseDefaultFolder"/> writes every output straight into
/// <c>%USERPROFILE%\Documents\TorlaDorLocal</c>, chosen once in Settings.
/// </summary>
public enum SaveMode
{
    /// <summary>Show a save dialog for every output (default).</summary>
    AskEveryTime,
    /// <summary>Save every output to <see cref="UserSettings.DefaultOutputFolder"/>.</summary>
    UseDefaultFolder
}

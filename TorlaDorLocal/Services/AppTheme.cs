using System.Windows;
using Microsoft.Win32;

namespace TorlaDor.Local.Services;

/// <summary>The app's colour theme.</summary>
public enum AppTheme { Light, Dark, System }

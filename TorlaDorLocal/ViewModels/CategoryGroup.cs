/*
 * Pairs a title with a read-only list of PDF operation descriptors, so operations can be shown
 * grouped.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorlaDor.Local.Operations;
using TorlaDor.Local.Services;

namespace TorlaDor.Local.ViewModels;

public sealed record CategoryGroup(string Title, IReadOnlyList<PdfOperationDescriptor> Operations);

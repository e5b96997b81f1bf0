/*
 * Dialog that collects a hand-drawn signature on an ink canvas with a black 3-unit pen. On save it
 * renders the canvas to a PNG under PdfEngine.DataRoot's Temp folder and exposes that path as
 * ResultPath. Closing with no strokes, or cancelling, returns false and leaves ResultPath null.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorlaDor.Local.Services;

namespace TorlaDor.Local.Views;

public partial class SignaturePad : Window
{
    public string? ResultPath { get; private set; }

    public SignaturePad()
    {
        InitializeComponent();
        Ink.DefaultDrawingAttributes = new System.Windows.Ink.DrawingAttributes
        {
            Color = System.Windows.Media.Colors.Black,
            Width = 3,
            Height = 3,
            FitToCurve = true
        };
    }

    private void OnClear(object sender, RoutedEventArgs e) => Ink.Strokes.Clear();

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (Ink.Strokes.Count == 0)
        {
            DialogResult = false;
            Close();
            return;
        }

        // The size is kept at one pixel or more, and the cast truncates. An ActualWidth of 400.7
        // gives 400, and a canvas that has not been laid out gives 1.
        var width = (int)Math.Max(1, Ink.ActualWidth);
        var height = (int)Math.Max(1, Ink.ActualHeight);
        // At 96 DPI, one pixel equals one WPF device-independent unit, so the bitmap matches the
        // canvas's on-screen size.
        var target = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        target.Render(Ink);

        var outDir = Path.Combine(PdfEngine.DataRoot, "Temp");
        Directory.CreateDirectory(outDir);
        // The "N" format gives 32 hex digits with no hyphens, so each save writes to a new file
        // name.
        var path = Path.Combine(outDir, $"signature_{Guid.NewGuid():N}.png");
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(target));
        // The stream is closed before the path is handed back, so the file is complete when the
        // caller reads it.
        using (var stream = File.Create(path))
        {
            encoder.Save(stream);
        }

        ResultPath = path;
        DialogResult = true;
        Close();
    }
}

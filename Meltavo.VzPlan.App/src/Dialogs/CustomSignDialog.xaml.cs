/*
 * Lets the user compose or edit a self-made sign's text lines and name, and re-renders a preview
 * on every text change. Each preview is drawn by turning the sign into SVG and converting that
 * through SharpVectors into a WPF image. Edit copies the incoming sign into a working instance,
 * and the dialog writes lines and name into that copy only when OK is clicked. Edit then returns
 * the copy, or null on cancel, so a cancelled dialog leaves the caller's sign untouched.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Meltavo.VzPlan.Core.Catalog;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

namespace Meltavo.VzPlan.App.Dialogs;

/// Dialog for creating or editing a self-made sign: up to three written lines; an ongoing
/// preview shows the finished sign before it is saved.
public partial class CustomSignDialog : Window
{
    private const int MaxLines = 3;

    private readonly CustomSign _sign;

    private CustomSignDialog(CustomSign sign)
    {
        _sign = sign;
        InitializeComponent();
        LinesBox.Text = string.Join(Environment.NewLine, sign.Lines);
        NameBox.Text = sign.Name;
        Loaded += (_, _) =>
        {
            LinesBox.Focus();
            LinesBox.SelectAll();
        };
        // Runs once after the controls exist, so the preview and the OK button state match the
        // loaded text before the user types anything.
        UpdatePreview();
    }

    /// <summary>Edit an existing custom sign, or compose a new one if <paramref name="existing"/> is null.</summary>
    /// <returns>The sign to use, or null when cancelled.</returns>
    public static CustomSign? Edit(Window owner, CustomSign? existing)
    {
        var working = existing is null
            ? new CustomSign()
            : new CustomSign { Id = existing.Id, Name = existing.Name, Lines = existing.Lines.ToList() };
        var dlg = new CustomSignDialog(working) { Owner = owner };
        return dlg.ShowDialog() == true ? working : null;
    }

    /// <summary>
    /// Splits on '\n' and strips a trailing '\r', so both Windows and Unix line breaks work; blank
    /// lines are dropped and at most three remain, e.g. "A\r\n\r\nB\r\nC\r\nD" gives [A, B, C].
    /// </summary>
    private List<string> ReadLines() => LinesBox.Text
        .Split('\n')
        .Select(l => l.TrimEnd('\r').Trim())
        .Where(l => l.Length > 0)
        .Take(MaxLines)
        .ToList();

    private void LinesBox_TextChanged(object sender, TextChangedEventArgs e) => UpdatePreview();

    private void UpdatePreview()
    {
        // Skips updates that arrive while the Preview element has not been assigned yet.
        if (Preview is null) return;
        var items = ReadLines();
        // OK stays disabled until at least one non-blank line exists.
        OkButton.IsEnabled = items.Count > 0;
        // Build the preview from the same implementation that is saved, so the preview is exactly
        // what you get.
        var sign = new CustomSign { Lines = items };
        var svg = sign.ToSvg();
        var settings = new WpfDrawingSettings { IncludeRuntime = false, TextAsGeometry = false };
        using var reader = new FileSvgReader(settings);
        var group = reader.Read(new MemoryStream(Encoding.UTF8.GetBytes(svg)));
        // A null result clears the preview rather than leaving an outdated image.
        Preview.Source = group is null ? null : new DrawingImage(group);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Lines are read again from the box with the same trimming and limit the preview used.
        _sign.Lines = ReadLines();
        _sign.Name = NameBox.Text.Trim();
        DialogResult = true;
    }
}

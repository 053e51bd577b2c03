/*
 * Shows the bound project's report as page images. Render gets PNG bytes per page from
 * ReportPdf.RenderPages at 96 DPI, turns each into a frozen bitmap and adds it to an observable
 * collection that the Pages list displays. A dirty flag decides whether Bind re-renders or keeps
 * the current pages. The flag starts true and is set again by Invalidate, by the refresh button
 * and after a save. Render needs a project from Bind first; otherwise it only reports that no
 * project is loaded.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using EvvoVo.Core.Domain;

namespace EvvoVo.Wpf;

public partial class ReportView : UserControl, IProjectView
{
    public event Action? SaveRequested;

    private Project? _project;
    private readonly System.Collections.ObjectModel.ObservableCollection<BitmapImage> _pages = new();
    private bool _dirty = true;   // needs regeneration before display

    public ReportView()
    {
        InitializeComponent();
        Pages.ItemsSource = _pages;
    }

    public void Bind(Project p)
    {
        _project = p;
        if (_dirty) Render();
        // otherwise keep the pages already on screen - they are still in sync
    }

    public void Commit(Project p) { }

    /// <summary>Marks the preview stale. Switching to the view re-renders only when stale.</summary>
    public void Invalidate() => _dirty = true;

    private void Render()
    {
        // Old pages and any earlier error are cleared first, so a failed render never leaves stale
        // pages beside the new message.
        _pages.Clear();
        ErrorBox.Visibility = Visibility.Collapsed;

        if (_project is null)
        {
            Status.Text = "No project loaded.";
            return;
        }

        Status.Text = "Rendering…";
        CursorHelper.Override(Cursors.Wait);
        try
        {
            foreach (var png in ReportPdf.RenderPages(_project, 96))
                _pages.Add(ToBitmap(png));

            // Three rendered pages give "3 pages", and exactly one gives "1 page".
            Status.Text = _pages.Count == 1 ? "1 page" : $"{_pages.Count} pages";
            // The flag is cleared only on success, so after a failed render the next Bind tries
            // again.
            _dirty = false;
        }
        catch (Exception ex)
        {
            Status.Text = "Preview unavailable";
            ShowError(
                "The preview could not be rendered: " + ex.Message + "\n\n" +
                "The PDF itself may still export correctly - the preview rasterises the same document " +
                "through QuestPDF's image API, which needs its native Skia component present. " +
                "Use Save PDF report to test.");
        }
        finally
        {
            CursorHelper.Override(null);
        }
    }

    private static BitmapImage ToBitmap(byte[] png)
    {
        var bmp = new BitmapImage();
        using var ms = new MemoryStream(png);
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;   // detach from the stream
        bmp.StreamSource = ms;
        bmp.EndInit();
        // Freezing makes the bitmap immutable, so WPF can share it without change tracking.
        bmp.Freeze();
        return bmp;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBox.Visibility = Visibility.Visible;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) { _dirty = true; Render(); }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Saving is left to whoever subscribes. This view writes nothing itself.
        SaveRequested?.Invoke();
        _dirty = true;   // numbering / contents may have changed - regenerate at next display
    }
}

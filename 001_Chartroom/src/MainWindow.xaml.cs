/*
 * Shows an opened PDF as one rendered image per page with a transparent canvas laid over it, and
 * turns mouse input on those canvases into comments that wait in a pending list until they are
 * saved into a new file. Page sizes come from the pdfium document in points and are scaled by
 * PointsToDip into WPF units, and every comment position is divided back into points before it is
 * stored. Each drawn shape carries its Markup or SearchHit in Tag, which is how undo, save, search
 * and the drawn count find it again. Toolbar actions go through Run, so a refusal is shown as a
 * message, and opening another file or closing asks first before pending comments are dropped.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Chartroom.Core;
using Microsoft.Win32;
using Markup = Chartroom.Core.Markup;

namespace Chartroom.App;

/// <summary>
/// The reader: every page of the open file, top to bottom, each an image with a canvas over it where
/// the reviewer's new comments are drawn until they are saved into a new file.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// A PDF point is 1/72 inch and a WPF unit 1/96 inch, so a 612-point-wide page is drawn 816
    /// units wide.
    /// </summary>
    private const double PointsToDip = 96.0 / 72.0;
    /// <summary>
    /// Translucent fills, so the page text stays readable under a highlight or a search hit.
    /// </summary>
    private static readonly Brush HighlightFill = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xE0, 0x00));
    private static readonly Brush HitFill = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0x60, 0x00));

    /// <summary>
    /// Set only by OpenFile; search and print read it, and it is disposed when replaced or when the
    /// window closes.
    /// </summary>
    private PdfiumDocument? _doc;
    /// <summary>
    /// Full path of the open file; while it is null, saving, the page tools and email do nothing.
    /// </summary>
    private string? _path;
    /// <summary>
    /// One canvas per page in page order, so index i holds page i+1 of a Markup and page i of a
    /// SearchHit.
    /// </summary>
    private readonly List<Canvas> _canvases = [];
    private readonly List<Markup> _pending = [];
    /// <summary>
    /// Set only while a highlight drag is in progress; _band is the dashed outline that follows the
    /// pointer.
    /// </summary>
    private Point? _dragStart;
    private Rectangle? _band;
    /// <summary>
    /// Source of the running search, cancelled when a new search starts or another file is opened.
    /// </summary>
    private CancellationTokenSource? _search;

    public MainWindow() => InitializeComponent();

    /// <summary>When set, the window asks nothing, not even before unsaved comments are dropped.</summary>
    public bool SuppressPrompts { get; set; }

    /// <summary>The comments the open file already holds.</summary>
    public IReadOnlyList<Markup> ExistingMarkups { get; private set; } = [];

    /// <summary>The comments placed since the file was opened or last saved, in the order added.</summary>
    public IReadOnlyList<Markup> PendingMarkups => _pending;

    /// <summary>How many unsaved comments are drawn, across all pages.</summary>
    public int DrawnMarkupCount => _canvases.Sum(c => c.Children.OfType<Rectangle>().Count(r => r.Tag is Markup));

    /// <summary>
    /// Loads the new document and its existing comments before touching any state, so a file that
    /// fails to open or read leaves the current one showing. If reading the comments fails, the
    /// pdfium document just opened is disposed before the error goes on. After that, every page
    /// gets a fresh image and canvas, and the pending list starts empty.
    /// </summary>
    public void OpenFile(string path)
    {
        // Returns without opening anything when the reviewer keeps the unsaved comments.
        if (!ConfirmDiscard()) return;
        var doc = new PdfiumDocument(path);
        IReadOnlyList<Markup> existing;
        try { existing = Annotations.Read(path); }
        catch { doc.Dispose(); throw; }

        // A search still running over the old document would otherwise draw its hits onto the new
        // pages.
        _search?.Cancel();
        SearchStatus.Text = "";
        _doc?.Dispose();
        _doc = doc;
        _path = System.IO.Path.GetFullPath(path);
        _pending.Clear();
        _canvases.Clear();
        PagesPanel.Children.Clear();
        for (int i = 0; i < doc.PageCount; i++)
        {
            var size = doc.GetPageSize(i);
            // Both sides are scaled the same way; a 612 x 792 point page becomes 816 x 1056 units.
            double w = size.Width * PointsToDip, h = size.Height * PointsToDip;
            var canvas = new Canvas { Width = w, Height = h, Background = Brushes.Transparent };
            canvas.MouseLeftButtonDown += OnPageMouseDown;
            canvas.MouseMove += OnPageMouseMove;
            canvas.MouseLeftButtonUp += OnPageMouseUp;
            var page = new Grid { Margin = new Thickness(12), HorizontalAlignment = HorizontalAlignment.Center };
            // Rendered at 2 pixels per point, so the 612-point page gives a 1224-pixel bitmap that
            // Stretch.Fill fits into 816 units.
            page.Children.Add(new Image { Source = doc.RenderPage(i, 2.0), Width = w, Height = h, Stretch = Stretch.Fill });
            // The canvas is added after the image, so it lies on top and receives the mouse.
            page.Children.Add(canvas);
            PagesPanel.Children.Add(page);
            _canvases.Add(canvas);
        }
        ExistingMarkups = existing;
        CommentList.ItemsSource = existing;
        Title = System.IO.Path.GetFileName(path) + " - Chartroom";
        Scroller.ScrollToTop();
    }

    /// <summary>
    /// Draws one comment on its page and queues it for saving. Page is 1-based, so page 1 uses
    /// canvas 0. A note is shown as a fixed NoteSize square whatever its Width and Height, with its
    /// text as the tooltip; a highlight uses its own size. Tag holds the Markup itself so
    /// UndoMarkup and RemoveDrawn can find the shape later.
    /// </summary>
    public void AddPendingMarkup(Markup m)
    {
        var canvas = _canvases[m.Page - 1];
        bool note = m.Kind == MarkupKind.Note;
        var shape = new Rectangle
        {
            Width = (note ? Annotations.NoteSize : m.Width) * PointsToDip,
            Height = (note ? Annotations.NoteSize : m.Height) * PointsToDip,
            Fill = note ? Brushes.Gold : HighlightFill,
            Stroke = note ? Brushes.DarkGoldenrod : null,
            ToolTip = note ? m.Text : null,
            Tag = m,
        };
        // Stored coordinates are points with a top-left origin, so they are scaled back up to
        // canvas units.
        Canvas.SetLeft(shape, m.X * PointsToDip);
        Canvas.SetTop(shape, m.Y * PointsToDip);
        canvas.Children.Add(shape);
        _pending.Add(m);
    }

    /// <summary>Takes back the last unsaved comment; false when there is none.</summary>
    public bool UndoMarkup()
    {
        // Nothing is pending, so nothing is taken back.
        if (_pending.Count == 0) return false;
        var last = _pending[^1];
        _pending.RemoveAt(_pending.Count - 1);
        var canvas = _canvases[last.Page - 1];
        // Matching by reference lets two comments with equal values each keep their own shape; the
        // last matching shape is removed.
        canvas.Children.Remove(canvas.Children.OfType<Rectangle>().Last(r => ReferenceEquals(r.Tag, last)));
        return true;
    }

    /// <summary>Writes the open file with the unsaved comments into <paramref name="path"/>. A refusal
    /// from the Core reaches the caller, and the comments stay.</summary>
    public void SaveCommentsTo(string path)
    {
        // Save runs first, and the drawings and the list are cleared only when it returns, so an
        // exception leaves every pending comment drawn and queued for another try.
        Annotations.Save(_path ?? throw new InvalidOperationException("Open a PDF first."), _pending, path);
        RemoveDrawn<Markup>();
        _pending.Clear();
    }

    /// <summary>Takes every drawing tagged with a <typeparamref name="T"/> off the pages.</summary>
    private void RemoveDrawn<T>()
    {
        foreach (var canvas in _canvases)
            foreach (var shape in canvas.Children.OfType<Rectangle>().Where(r => r.Tag is T).ToList())
                canvas.Children.Remove(shape);
    }

    /// <summary>
    /// Short-circuits: there is no dialog when nothing is pending or prompts are suppressed;
    /// otherwise only a Yes allows the discard.
    /// </summary>
    private bool ConfirmDiscard() =>
        _pending.Count == 0 || SuppressPrompts ||
        MessageBox.Show(this, $"You have {_pending.Count} unsaved comments. Discard them?", "Chartroom",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    protected override void OnClosing(CancelEventArgs e)
    {
        // Cancelling keeps the window open together with its unsaved comments.
        if (!ConfirmDiscard()) e.Cancel = true;
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Null-conditional because the window may close before any file was opened.
        _doc?.Dispose();
        base.OnClosed(e);
    }

    /// <summary>Runs a toolbar action, or the opening of the file named at start; what it refuses is shown
    /// with its message.</summary>
    internal void Run(Action action)
    {
        // Every exception, not only the Core's refusals, ends in a warning box instead of leaving
        // the event handler.
        try { action(); }
        catch (Exception ex) { Report(ex); }
    }

    private void Report(Exception ex) =>
        MessageBox.Show(this, ex.Message, "Chartroom", MessageBoxButton.OK, MessageBoxImage.Warning);

    private void Say(string text) => MessageBox.Show(this, text, "Chartroom");

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "PDF files (*.pdf)|*.pdf" };
        if (dialog.ShowDialog(this) == true) Run(() => OpenFile(dialog.FileName));
    }

    /// <summary>
    /// Keeps the two mode toggles from both being on; both may be off, and then a press on a page
    /// does nothing.
    /// </summary>
    private void OnMode(object sender, RoutedEventArgs e)
    {
        if (sender == HighlightMode && HighlightMode.IsChecked == true) NoteMode.IsChecked = false;
        if (sender == NoteMode && NoteMode.IsChecked == true) HighlightMode.IsChecked = false;
    }

    private void OnUndo(object sender, RoutedEventArgs e) => UndoMarkup();

    private void OnSaveComments(object sender, RoutedEventArgs e)
    {
        if (_path is null) return;
        // The dialog starts in the open file's folder with a name built from it and the word
        // "comments".
        var suggested = PageOperations.SuggestOutputPath(_path, "comments");
        var dialog = new SaveFileDialog
        {
            Filter = "PDF files (*.pdf)|*.pdf",
            InitialDirectory = System.IO.Path.GetDirectoryName(suggested),
            FileName = System.IO.Path.GetFileName(suggested),
        };
        if (dialog.ShowDialog(this) == true) Run(() => SaveCommentsTo(dialog.FileName));
    }

    private void OnPageMouseDown(object sender, MouseButtonEventArgs e)
    {
        var canvas = (Canvas)sender;
        var at = e.GetPosition(canvas);
        // IndexOf is 0-based and Markup pages are 1-based, hence the +1.
        int page = _canvases.IndexOf(canvas) + 1;
        if (NoteMode.IsChecked == true)
        {
            // The click point is turned from canvas units into points, so a click at (80, 40)
            // stores a note at (60, 30); the note takes the text box's current text and the
            // Windows user name as author.
            AddPendingMarkup(new Markup(MarkupKind.Note, page, at.X / PointsToDip, at.Y / PointsToDip,
                Annotations.NoteSize, Annotations.NoteSize, NoteText.Text, Environment.UserName));
        }
        else if (HighlightMode.IsChecked == true)
        {
            // Highlight mode only starts a drag here; the comment is made on release.
            _dragStart = at;
            _band = new Rectangle { Stroke = Brushes.DarkGoldenrod, StrokeDashArray = [4, 2] };
            Canvas.SetLeft(_band, at.X);
            Canvas.SetTop(_band, at.Y);
            canvas.Children.Add(_band);
            // Capture keeps move and release events coming to this canvas when the pointer leaves
            // the page mid-drag.
            canvas.CaptureMouse();
        }
    }

    private void OnPageMouseMove(object sender, MouseEventArgs e)
    {
        // Moves with no drag in progress, including every move in note mode, are ignored.
        if (_dragStart is not { } start || _band is null) return;
        // A Rect built from two points normalizes the corners, so dragging up and left still gives
        // a positive size: from (100, 100) to (40, 60) yields X 40, Y 60, 60 wide and 40 high.
        var box = new Rect(start, e.GetPosition((Canvas)sender));
        Canvas.SetLeft(_band, box.X);
        Canvas.SetTop(_band, box.Y);
        _band.Width = box.Width;
        _band.Height = box.Height;
    }

    private void OnPageMouseUp(object sender, MouseButtonEventArgs e)
    {
        // A release without a drag started here, such as in note mode, is ignored.
        if (_dragStart is not { } start) return;
        var canvas = (Canvas)sender;
        // The drag state is reset before the comment is added, so the next press starts clean.
        canvas.Children.Remove(_band);
        canvas.ReleaseMouseCapture();
        _dragStart = null;
        _band = null;
        var box = new Rect(start, e.GetPosition(canvas));
        // A plain click gives zero width or height and adds nothing; otherwise the box is divided
        // into points like a note's position.
        if (box.Width > 0 && box.Height > 0)
            AddPendingMarkup(new Markup(MarkupKind.Highlight, _canvases.IndexOf(canvas) + 1,
                box.X / PointsToDip, box.Y / PointsToDip, box.Width / PointsToDip, box.Height / PointsToDip,
                "", Environment.UserName));
    }

    /// <summary>Draws every hit of the search box's text over its page, in place of the last search's.</summary>
    private async void OnFind(object sender, RoutedEventArgs e)
    {
        // Before any file is opened there is nothing to search.
        if (_doc is not { } doc) return;
        _search?.Cancel();
        // Old hits are removed even when the new text is empty, so an empty search clears the
        // pages.
        RemoveDrawn<SearchHit>();
        var text = SearchText.Text;
        if (text.Length == 0)
        {
            SearchStatus.Text = "Type the text to find.";
            return;
        }
        // The local copy of the source lets this call recognize its own cancellation even after a
        // later search has replaced _search.
        var search = _search = new CancellationTokenSource();
        bool matchCase = MatchCase.IsChecked == true;
        SearchStatus.Text = "Searching…";
        try
        {
            // The pdfium work runs on the thread pool, with whole-word matching off;
            // PdfiumDocument's lock keeps it from overlapping the UI's own calls.
            var hits = await Task.Run(() => doc.FindAll(text, matchCase, false, search.Token));
            // Cancelled after FindAll finished, this search's hits are dropped so that only the
            // newer search draws.
            if (search.IsCancellationRequested) return;
            foreach (var hit in hits)
                foreach (var r in hit.Rects)
                {
                    var shape = new Rectangle
                    {
                        Width = r.Width * PointsToDip, Height = r.Height * PointsToDip,
                        Fill = HitFill, IsHitTestVisible = false, Tag = hit,
                    };
                    Canvas.SetLeft(shape, r.X * PointsToDip);
                    Canvas.SetTop(shape, r.Y * PointsToDip);
                    // SearchHit pages are 0-based, unlike Markup pages, so they index the canvas
                    // list directly.
                    _canvases[hit.Page].Children.Add(shape);
                }
            SearchStatus.Text = hits.Count == 1 ? "1 match" : $"{hits.Count} matches";
            if (hits.Count > 0)
            {
                // Scrolls to the first hit's first rectangle, scaled to canvas units like the
                // drawn shapes.
                var first = hits[0].Rects.FirstOrDefault();
                _canvases[hits[0].Page].BringIntoView(new Rect(first.X * PointsToDip, first.Y * PointsToDip,
                    first.Width * PointsToDip, first.Height * PointsToDip));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (doc != _doc) return; // another file was opened meanwhile
            SearchStatus.Text = "";
            Report(ex);
        }
    }

    private void OnPrint(object sender, RoutedEventArgs e)
    {
        if (_doc is not { } doc) return;
        var dialog = new PrintDialog
        {
            UserPageRangeEnabled = true,
            MinPage = 1,
            MaxPage = (uint)doc.PageCount,
            PageRange = new PageRange(1, doc.PageCount),
        };
        if (dialog.ShowDialog() != true) return;
        Run(() =>
        {
            // When the reviewer chose all pages, the whole document is printed.
            var range = dialog.PageRangeSelection == PageRangeSelection.UserPages ? dialog.PageRange : new PageRange(1, doc.PageCount);
            // The dialog's range is 1-based and inclusive; pages 2 to 4 become indexes 1, 2 and 3.
            var pages = Enumerable.Range(range.PageFrom - 1, range.PageTo - range.PageFrom + 1).ToList();
            var paper = new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
            var area = dialog.PrintQueue.GetPrintCapabilities(dialog.PrintTicket).PageImageableArea;
            // Rect.Empty is passed on when the printer reports no imageable area.
            var printable = area is null ? Rect.Empty : new Rect(area.OriginWidth, area.OriginHeight, area.ExtentWidth, area.ExtentHeight);
            dialog.PrintDocument(new PdfPrintPaginator(doc, pages, paper, printable), Title);
        });
    }

    /// <summary>
    /// Each page-tool button carries its PageTool in Tag.
    /// </summary>
    private void OnPageTool(object sender, RoutedEventArgs e) => Run(() => ApplyPageTool((PageTool)((Button)sender).Tag));

    /// <summary>Applies <paramref name="tool"/> to the pages in the Pages box, writing a new file next to the
    /// open one and opening it; Extract says where it wrote and keeps the open file.</summary>
    private void ApplyPageTool(PageTool tool)
    {
        // Nothing happens before a file is open.
        if (_path is not { } input || _doc is null) return;
        // The Pages box is parsed against the open page count, so a bad range throws here before
        // any file is written.
        var pages = PageOperations.ParsePageRange(PagesText.Text, _doc.PageCount);
        // The output name is built from the open file's path and the tool's name.
        var output = PageOperations.SuggestOutputPath(input, tool.ToString());
        switch (tool)
        {
            // Right is +90 degrees, left is -90.
            case PageTool.RotateRight: PageOperations.RotatePages(input, pages, 90, output); break;
            case PageTool.RotateLeft: PageOperations.RotatePages(input, pages, -90, output); break;
            case PageTool.Rotate180: PageOperations.RotatePages(input, pages, 180, output); break;
            case PageTool.Delete: PageOperations.DeletePages(input, pages, output); break;
            case PageTool.Extract:
                PageOperations.ExtractPages(input, pages, output);
                Say("The pages were extracted to " + output + ".");
                return;
            // Move places the chosen pages after the page number typed in the After box.
            case PageTool.Move:
                if (!int.TryParse(AfterText.Text, out int after))
                    throw new FormatException($"\"{AfterText.Text}\" isn't a page number.");
                PageOperations.MovePages(input, pages, after, output);
                break;
        }
        // The result replaces the open file, after the usual question about unsaved comments.
        OpenFile(output);
    }

    private async void OnEmail(object sender, RoutedEventArgs e)
    {
        if (_path is null) return;
        // Shows the message the send result carries; a failure is shown as a warning.
        try { Say((await EmailSender.SendAsync(_path)).Message); }
        catch (Exception ex) { Report(ex); }
    }

    private async void OnCheckUpdates(object sender, RoutedEventArgs e)
    {
        try
        {
            // With no feed configured, nothing is contacted.
            if (AppUpdates.ConfiguredFeed() is not { } feed)
            {
                Say("No update feed is configured.");
                return;
            }
            var info = await Updater.CheckAsync(feed, AppUpdates.Http);
            // Only a newer version goes on to the offer.
            if (!Updater.IsNewer(info.Version, AppUpdates.Current))
            {
                Say($"Chartroom {AppUpdates.Current} is up to date.");
                return;
            }
            if (MessageBox.Show(this, $"Chartroom {info.Version} is available.\n\n{info.Notes}\n\nDownload and install it now?",
                    "Chartroom", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            var path = await Updater.DownloadAsync(info, AppUpdates.DownloadFolder, AppUpdates.Http);
            Close(); // asks first when unsaved comments would be lost
            // Still visible means the close was cancelled, so the downloaded installer is left
            // unstarted.
            if (IsVisible) return;
            AppUpdates.LaunchInstaller(path);
        }
        catch (Exception ex) { Report(ex); }
    }
}

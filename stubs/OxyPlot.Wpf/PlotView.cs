// Stand-in for OxyPlot.Wpf's PlotView (OxyPlot.Wpf is not served here), written from the program's
// callers: a Model property, attached to the model as its IPlotView so that PlotModel.InvalidatePlot
// redraws it. The model is drawn through OxyPlot.SkiaSharp's PngExporter into an image it shows.
// No mouse zoom, pan or tracker.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OxyPlot.SkiaSharp;

namespace OxyPlot.Wpf;

public class PlotView : Control, IPlotView
{
    public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
        nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, OnModelChanged));

    private readonly Image _image = new() { Stretch = System.Windows.Media.Stretch.None };
    private PlotModel? _attached;
    private int _renderQueued;

    public PlotView()
    {
        AddVisualChild(_image);
        SizeChanged += (_, _) => InvalidatePlot(false);
    }

    public PlotModel? Model
    {
        get => (PlotModel?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    PlotModel IPlotView.ActualModel => Model!;
    Model IView.ActualModel => Model!;
    IController IView.ActualController => null!;
    OxyRect IView.ClientArea => new(0, 0, ActualWidth, ActualHeight);

    protected override int VisualChildrenCount => 1;
    protected override System.Windows.Media.Visual GetVisualChild(int index) => _image;

    protected override Size MeasureOverride(Size constraint) => new(0, 0);

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _image.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var view = (PlotView)d;
        // A PlotModel serves one view at a time, so the old one is let go first.
        if (view._attached != null) ((IPlotModel)view._attached).AttachPlotView(null);
        view._attached = view.Model;
        if (view._attached != null) ((IPlotModel)view._attached).AttachPlotView(view);
        view.InvalidatePlot(true);
    }

    /// <summary>May be called from any thread; one redraw is queued on the view's dispatcher at a time.</summary>
    public void InvalidatePlot(bool updateData = true)
    {
        if (Interlocked.Exchange(ref _renderQueued, 1) == 1) return;
        // Below input, so a model that redraws often never holds up the keyboard and mouse.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Render));
    }

    private void Render()
    {
        _renderQueued = 0;
        var model = Model;
        int width = (int)ActualWidth, height = (int)ActualHeight;
        if (model == null || width <= 0 || height <= 0)
        {
            _image.Source = null;
            return;
        }
        using var stream = new MemoryStream();
        // The exporter updates the model's data before drawing it.
        lock (model.SyncRoot)
            new PngExporter { Width = width, Height = height }.Export(model, stream);
        stream.Position = 0;
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        _image.Source = bitmap;
    }

    public void HideTracker() { }
    public void ShowTracker(TrackerHitResult trackerHitResult) { }
    public void SetClipboardText(string text) => Clipboard.SetText(text);
    public void SetCursorType(CursorType cursorType) { }
    public void HideZoomRectangle() { }
    public void ShowZoomRectangle(OxyRect rectangle) { }
}

// Stands in for the Windows Phone SDK (Silverlight's System.Windows): only what the agent and its tests call.
using System.Collections.Concurrent;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using SkiaSharp;

namespace System.Windows {
    public class Deployment {
        public static Deployment Current { get; } = new();
        public Dispatcher Dispatcher { get; } = new();
    }

    public class Application {
        public static Application Current { get; } = new();
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;
        internal void Raise(ApplicationUnhandledExceptionEventArgs e) => UnhandledException?.Invoke(this, e);
    }

    public class ApplicationUnhandledExceptionEventArgs(Exception exception) : EventArgs {
        public Exception ExceptionObject { get; } = exception;
        public bool Handled { get; set; }
    }

    public class RoutedEventArgs : EventArgs { }

    public record struct Size(double Width, double Height);

    public record struct Rect(double X, double Y, double Width, double Height);

    /// <summary>Made on the UI thread only, as on the phone; drawn only once it has been given a size.</summary>
    public class UIElement {
        public UIElement() {
            if (SynchronizationContext.Current != Deployment.Current.Dispatcher) throw new UnauthorizedAccessException("Invalid cross-thread access.");
        }

        internal Size RenderSize { get; private set; }

        /// <summary>
        /// Measure does nothing in this stub, while Silverlight's Measure computes the element's
        /// DesiredSize.
        /// </summary>
        public void Measure(Size availableSize) { }

        public void Arrange(Rect finalRect) => RenderSize = new(finalRect.Width, finalRect.Height);
    }

    public class FrameworkElement : UIElement {
        public string Name { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public List<FrameworkElement> Children { get; } = [];

        internal IEnumerable<FrameworkElement> Tree() => Children.SelectMany(c => c.Tree()).Prepend(this);

        public object FindName(string name) => Tree().FirstOrDefault(e => e.Name == name);
    }
}

namespace System.Windows.Threading {
    /// <summary>The UI thread: runs queued actions in order, and is that thread's SynchronizationContext.</summary>
    public class Dispatcher : SynchronizationContext {
        readonly BlockingCollection<Action> _queue = [];

        internal Dispatcher() {
            new Thread(() => {
                SetSynchronizationContext(this);
                foreach (var action in _queue.GetConsumingEnumerable()) {
                    try {
                        action();
                    }
                    catch (Exception ex) {
                        var e = new ApplicationUnhandledExceptionEventArgs(ex);
                        Application.Current.Raise(e);
                        if (!e.Handled) throw;
                    }
                }
            }) { IsBackground = true, Name = "UI" }.Start();
        }

        public void BeginInvoke(Action action) => _queue.Add(action);

        public override void Post(SendOrPostCallback d, object state) => BeginInvoke(() => d(state));
    }
}

namespace System.Windows.Controls {
    public class TextBlock : FrameworkElement {
        public string Text { get; set; } = "";
        public double FontSize { get; set; } = 20;
    }

    public class UserControl : FrameworkElement {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        /// <summary>Loads the class's embedded XAML: names, sizes and font sizes; TextBlocks become TextBlocks.</summary>
        protected void InitializeComponent() {
            using var xaml = GetType().Assembly.GetManifestResourceStream(GetType().FullName + ".xaml");
            Load(this, XElement.Load(xaml));
        }

        /// <summary>
        /// Text attributes in the XAML are not read here, so every TextBlock starts with empty
        /// text; Silverlight's loader sets Text from the XAML.
        /// </summary>
        static void Load(FrameworkElement element, XElement xml) {
            element.Name = (string)xml.Attribute(X + "Name");
            element.Width = (double?)xml.Attribute("Width") ?? double.NaN;
            element.Height = (double?)xml.Attribute("Height") ?? double.NaN;
            if (element is TextBlock text) text.FontSize = (double?)xml.Attribute("FontSize") ?? text.FontSize;
            foreach (var child in xml.Elements()) {
                var c = child.Name.LocalName == "TextBlock" ? new TextBlock() : new FrameworkElement();
                element.Children.Add(c);
                Load(c, child);
            }
        }
    }
}

namespace System.Windows.Media {
    public class Transform { }
}

namespace System.Windows.Media.Imaging {
    /// <summary>
    /// The transform is ignored here, while Silverlight's WriteableBitmap applies it when it
    /// renders the element.
    /// </summary>
    public class WriteableBitmap(UIElement element, Transform transform) {
        internal UIElement Element { get; } = element;
    }

    public static class Extensions {
        /// <summary>Draws the element's TextBlocks stacked and centred, black on white, and writes a JPEG; an element without a size is blank.</summary>
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality) {
            // Unlike the SDK, which encodes the bitmap's pixels scaled to the target size, this
            // stub redraws the element's TextBlocks from their current Text and FontSize and
            // ignores orientation.
            var element = (FrameworkElement)bitmap.Element;
            var texts = element.RenderSize.Width > 0 ? element.Tree().OfType<Controls.TextBlock>().ToList() : [];
            using var surface = SKSurface.Create(new SKImageInfo(targetWidth, targetHeight));
            surface.Canvas.Clear(SKColors.White);
            using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            var y = (targetHeight - texts.Sum(t => (float)t.FontSize)) / 2;
            foreach (var t in texts) {
                using var font = new SKFont(SKTypeface.Default, (float)t.FontSize);
                y += (float)t.FontSize;
                surface.Canvas.DrawText(t.Text, targetWidth / 2f, y, SKTextAlign.Center, font, paint);
            }
            using var image = surface.Snapshot();
            image.Encode(SKEncodedImageFormat.Jpeg, quality).SaveTo(targetStream);
        }
    }
}

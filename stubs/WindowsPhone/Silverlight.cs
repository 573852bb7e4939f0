// Stand-in for Silverlight for Windows Phone: the System.Windows classes the library uses. Nothing
// is drawn and no layout runs; elements keep what they are given. Deployment.Current.Dispatcher is
// one UI thread that runs what is handed to it in order. A popup prints one line when it opens or
// closes, and when a text in it changes while it is open, with the texts it shows; a message box
// prints its text.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Threading;

namespace System.Windows
{
    public class Application
    {
        private static readonly Lazy<Application> current = new Lazy<Application>(() => new Application());

        public static Application Current => current.Value;

        public SilverlightHost Host { get; } = new SilverlightHost();

        public UIElement RootVisual { get; set; } = new StackPanel();

        public Dictionary<object, object> Resources { get; } = new Dictionary<object, object>
        {
            { "PhoneBackgroundBrush", new SolidColorBrush { Color = Colors.Black } },
            { "PhoneForegroundBrush", new SolidColorBrush { Color = Colors.White } },
            { "TransparentBrush", new SolidColorBrush() },
            { "PhoneTextTitle2Style", new Style() },
            { "PhoneTextTitle3Style", new Style() },
        };

        /// <summary>Reads a file shipped beside the program; null when there is none.</summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            string path = Path.Combine(AppContext.BaseDirectory, uriResource.OriginalString);
            return File.Exists(path) ? new StreamResourceInfo(File.OpenRead(path), null) : null;
        }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();

        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    public static class MessageBox
    {
        public static void Show(string messageBoxText)
        {
            Console.WriteLine("[message box] " + messageBoxText);
        }
    }

    public struct Thickness
    {
        public Thickness(double uniformLength)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
        }
    }

    public struct Size
    {
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
        }
    }

    public enum HorizontalAlignment { Stretch, Center }
    public enum VerticalAlignment { Stretch, Top, Center }
    public enum Visibility { Visible, Collapsed }
    public enum FlowDirection { LeftToRight, RightToLeft }
    public enum TextAlignment { Left }
    public enum TextWrapping { NoWrap, Wrap }
    public enum LineStackingStrategy { MaxHeight }

    public struct FontWeight
    {
    }

    public static class FontWeights
    {
        public static FontWeight ExtraBold => new FontWeight();
    }

    public class Style
    {
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class UIElement
    {
        internal UIElement Parent;

        public double Opacity { get; set; } = 1;
        public Visibility Visibility { get; set; }
        public Size RenderSize { get; internal set; }
        public Size DesiredSize { get; internal set; }

        public void Measure(Size availableSize)
        {
        }

        public void Arrange(Rect finalRect)
        {
        }

        public void UpdateLayout()
        {
        }

        /// <summary>The elements and contents this one shows.</summary>
        internal virtual IEnumerable<object> Shown => Enumerable.Empty<object>();

        internal Popup OpenPopup()
        {
            UIElement element = this;
            while (element.Parent != null)
            {
                element = element.Parent;
            }
            return element is Popup popup && popup.IsOpen ? popup : null;
        }
    }

    public class FrameworkElement : UIElement
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public double MaxHeight { get; set; }
        public double ActualWidth => Width;
        public double ActualHeight => Height;
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public FlowDirection FlowDirection { get; set; }
        public Style Style { get; set; }

        public event RoutedEventHandler Loaded;

        /// <summary>Raised on the UI thread once the element has joined a tree.</summary>
        internal void RaiseLoaded()
        {
            Deployment.Current.Dispatcher.BeginInvoke(() => Loaded?.Invoke(this, new RoutedEventArgs { OriginalSource = this }));
        }

        protected virtual Size MeasureOverride(Size availableSize)
        {
            return availableSize;
        }

        protected virtual Size ArrangeOverride(Size finalSize)
        {
            return finalSize;
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public Content Content { get; } = new Content();
    }

    /// <summary>A WVGA screen.</summary>
    public class Content
    {
        public double ActualWidth => 480;
        public double ActualHeight => 800;
        public int ScaleFactor => 100;
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream, string contentType)
        {
            Stream = stream;
        }

        public Stream Stream { get; }
    }
}

namespace System.Windows.Threading
{
    /// <summary>One UI thread, started on first use, running what it is handed in order.</summary>
    public class Dispatcher
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Lazy<Thread> thread;

        internal Dispatcher()
        {
            thread = new Lazy<Thread>(() =>
            {
                Thread t = new Thread(Run) { IsBackground = true, Name = "UI" };
                t.Start();
                return t;
            });
        }

        public void BeginInvoke(Action a)
        {
            queue.Add(a);
            _ = thread.Value;
        }

        private void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new UISynchronizationContext(this));
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Unhandled exception on the UI thread: " + e);
                }
            }
        }

        /// <summary>Brings the continuations and events of work started on the UI thread back to it.</summary>
        private class UISynchronizationContext : SynchronizationContext
        {
            private readonly Dispatcher dispatcher;

            public UISynchronizationContext(Dispatcher dispatcher)
            {
                this.dispatcher = dispatcher;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                dispatcher.BeginInvoke(() => d(state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }

    /// <summary>Raises Tick on the UI thread every Interval while started.</summary>
    public class DispatcherTimer
    {
        private Timer timer;

        public TimeSpan Interval { get; set; }

        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            Timer started = null;
            started = new Timer(_ => Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (timer == started)
                {
                    Tick?.Invoke(this, EventArgs.Empty);
                }
            }));
            timer = started;
            started.Change(Interval, Interval);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A, R, G, B;

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }

    public static class Colors
    {
        public static Color White => Color.FromArgb(255, 255, 255, 255);
        public static Color Black => Color.FromArgb(255, 0, 0, 0);
    }

    public class Brush
    {
        public double Opacity { get; set; } = 1;
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush()
        {
        }

        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }

    public enum Stretch { None, Fill }

    public abstract class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        public Uri UriSource { get; set; }
    }
}

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }
    public enum ScrollBarVisibility { Disabled, Auto }

    /// <summary>Children join the panel's tree when added and leave it when removed.</summary>
    public class UIElementCollection : Collection<UIElement>
    {
        private readonly UIElement owner;

        internal UIElementCollection(UIElement owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            item.Parent = owner;
            (item as FrameworkElement)?.RaiseLoaded();
        }

        protected override void RemoveItem(int index)
        {
            this[index].Parent = null;
            base.RemoveItem(index);
        }
    }

    public abstract class Panel : FrameworkElement
    {
        protected Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; }
        public Brush Background { get; set; }

        internal override IEnumerable<object> Shown => Children;
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class Border : FrameworkElement
    {
        private UIElement child;

        public Thickness BorderThickness { get; set; }

        public UIElement Child
        {
            get => child;
            set
            {
                child = value;
                value.Parent = this;
            }
        }

        internal override IEnumerable<object> Shown => new object[] { Child };
    }

    public class Control : FrameworkElement
    {
        public Brush Background { get; set; }
        public Brush Foreground { get; set; }
    }

    public class ContentControl : Control
    {
        private object content;

        public object Content
        {
            get => content;
            set
            {
                content = value;
                if (value is UIElement element)
                {
                    element.Parent = this;
                }
            }
        }

        internal override IEnumerable<object> Shown => new[] { Content };
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;

        internal void RaiseClick()
        {
            Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }
    }

    public class ScrollViewer : ContentControl
    {
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
    }

    public class ProgressBar : Control
    {
        public double SmallChange { get; set; }
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public double Value { get; set; }
        public bool IsIndeterminate { get; set; }
    }

    public class TextBlock : FrameworkElement
    {
        private string text = "";

        public string Text
        {
            get => text;
            set
            {
                text = value;
                if (OpenPopup() != null)
                {
                    Console.WriteLine("[popup] text: " + Primitives.Popup.OneLine(value));
                }
            }
        }

        public TextAlignment TextAlignment { get; set; }
        public double FontSize { get; set; }
        public TextWrapping TextWrapping { get; set; }
        public Brush Foreground { get; set; }
        public FontWeight FontWeight { get; set; }
        public LineStackingStrategy LineStackingStrategy { get; set; }
    }

    public class Image : FrameworkElement
    {
        public Stretch Stretch { get; set; }
        public ImageSource Source { get; set; }
    }
}

namespace System.Windows.Controls.Primitives
{
    public class Popup : FrameworkElement
    {
        private static readonly List<Popup> open = new List<Popup>();
        private UIElement child;
        private bool isOpen;

        public double VerticalOffset { get; set; }
        public double HorizontalOffset { get; set; }

        public UIElement Child
        {
            get => child;
            set
            {
                child = value;
                if (value != null)
                {
                    value.Parent = this;
                }
            }
        }

        public bool IsOpen
        {
            get => isOpen;
            set
            {
                if (isOpen == value)
                {
                    return;
                }
                isOpen = value;
                lock (open)
                {
                    if (value) open.Add(this); else open.Remove(this);
                }
                Console.WriteLine("[popup] " + (value ? "shown: " : "hidden: ") + string.Join(" | ", Texts(Child)));
            }
        }

        /// <summary>Taps the button with this label in an open popup, as a finger would; false when no open popup shows one.</summary>
        public static bool Tap(string label)
        {
            Button button;
            lock (open)
            {
                button = open.SelectMany(p => Elements(p.Child)).OfType<Button>().LastOrDefault(b => Equals(b.Content, label));
            }
            button?.RaiseClick();
            return button != null;
        }

        internal static string OneLine(string text)
        {
            return string.Join(" ", (text ?? "").Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
        }

        private static IEnumerable<object> Elements(object item)
        {
            yield return item;
            if (item is UIElement element)
            {
                foreach (object shown in element.Shown)
                {
                    foreach (object inner in Elements(shown))
                    {
                        yield return inner;
                    }
                }
            }
        }

        private static IEnumerable<string> Texts(object item)
        {
            foreach (object element in Elements(item))
            {
                switch (element)
                {
                    case TextBlock text when OneLine(text.Text).Length > 0:
                        yield return OneLine(text.Text);
                        break;
                    case Button button:
                        yield return "[" + button.Content + "]";
                        break;
                    case Image image:
                        yield return "image " + (image.Source as BitmapImage)?.UriSource;
                        break;
                }
            }
        }
    }
}

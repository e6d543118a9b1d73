// Stand-in for Windows.UI, Windows.UI.Core, Windows.UI.Popups, Windows.ApplicationModel.Core and Windows.UI.Xaml
// (+ Controls, Media, Imaging, Animation, Input, Navigation, Automation), for running the SDK off Windows.
// Controls are plain objects that keep their state and raise their events; nothing is drawn. The UI thread is one
// dispatcher thread that runs what CoreDispatcher.RunAsync queues, in order.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;

namespace Windows.UI
{
    public struct Color
    {
        public byte A, R, G, B;
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
    }

    public static class Colors
    {
        public static Color Black => Color.FromArgb(255, 0, 0, 0);
        public static Color White => Color.FromArgb(255, 255, 255, 255);
        public static Color Transparent => Color.FromArgb(0, 255, 255, 255);
    }
}

namespace Windows.UI.Core
{
    public enum CoreDispatcherPriority { Idle = -2, Low = -1, Normal = 0, High = 1 }
    public enum CoreWindowActivationState { CodeActivated = 0, Deactivated = 1, PointerActivated = 2 }
    public delegate void DispatchedHandler();

    public sealed class CoreDispatcher
    {
        private readonly BlockingCollection<Action> m_queue = new BlockingCollection<Action>();
        private readonly Thread m_thread;

        internal CoreDispatcher()
        {
            m_thread = new Thread(() => { foreach (var work in m_queue.GetConsumingEnumerable()) work(); }) { IsBackground = true, Name = "UI thread" };
            m_thread.Start();
        }

        internal static readonly CoreDispatcher Main = new CoreDispatcher();
        public bool HasThreadAccess => Thread.CurrentThread == m_thread;

        /// <summary>
        /// The priority argument is ignored in this stub, so work runs strictly in the order it was
        /// queued, unlike UWP, where higher-priority work runs ahead of lower-priority work.
        /// </summary>
        public IAsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            var done = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            m_queue.Add(() =>
            {
                try { agileCallback(); done.SetResult(null); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task.AsAsyncAction();
        }
    }

    public sealed class WindowActivatedEventArgs
    {
        public WindowActivatedEventArgs(CoreWindowActivationState state) { WindowActivationState = state; }
        public CoreWindowActivationState WindowActivationState { get; }
        public bool Handled { get; set; }
    }

    public sealed class WindowSizeChangedEventArgs
    {
        public WindowSizeChangedEventArgs(Size size) { Size = size; }
        public Size Size { get; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWindow
    {
        internal CoreWindow() { }
        public CoreDispatcher Dispatcher => CoreDispatcher.Main;
        /// <summary>
        /// The bounds start at a fixed 1280 by 720 here and change only through Resize, whereas UWP
        /// reports the real window's size.
        /// </summary>
        public Rect Bounds { get; set; } = new Rect(0, 0, 1280, 720);
        public Point PointerPosition { get; set; }
        public event TypedEventHandler<CoreWindow, WindowActivatedEventArgs> Activated;
        public event TypedEventHandler<CoreWindow, WindowSizeChangedEventArgs> SizeChanged;
        /// <summary>
        /// This returns the main view's window from any thread, unlike UWP, where a thread with no
        /// window, such as a thread-pool thread, gets null.
        /// </summary>
        public static CoreWindow GetForCurrentThread() => Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow;

        // The host's part: the window is activated or sent to the background.
        public void RaiseActivated(CoreWindowActivationState state) => Activated?.Invoke(this, new WindowActivatedEventArgs(state));

        public void Resize(double width, double height)
        {
            Bounds = new Rect(0, 0, width, height);
            SizeChanged?.Invoke(this, new WindowSizeChangedEventArgs(new Size(width, height)));
        }
    }

    public sealed class BackRequestedEventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class SystemNavigationManager
    {
        private static readonly SystemNavigationManager s_view = new SystemNavigationManager();
        public static SystemNavigationManager GetForCurrentView() => s_view;
        public event EventHandler<BackRequestedEventArgs> BackRequested;
        public bool RaiseBackRequested() { var e = new BackRequestedEventArgs(); BackRequested?.Invoke(this, e); return e.Handled; }
    }
}

namespace Windows.ApplicationModel.Core
{
    public sealed class CoreApplicationView
    {
        public CoreWindow CoreWindow { get; } = new CoreWindow();
        public CoreDispatcher Dispatcher => CoreWindow.Dispatcher;
    }

    public static class CoreApplication
    {
        public static CoreApplicationView MainView { get; } = new CoreApplicationView();
    }
}

namespace Windows.UI.Popups
{
    public delegate void UICommandInvokedHandler(IUICommand command);

    public interface IUICommand
    {
        string Label { get; set; }
        object Id { get; set; }
        UICommandInvokedHandler Invoked { get; set; }
    }

    public sealed class UICommand : IUICommand
    {
        public UICommand() { }
        public UICommand(string label) { Label = label; }
        public string Label { get; set; }
        public object Id { get; set; }
        public UICommandInvokedHandler Invoked { get; set; }
    }

    public sealed class MessageDialog
    {
        public MessageDialog(string content, string title) { Content = content; Title = title; }
        public string Content { get; set; }
        public string Title { get; set; }
        public IList<IUICommand> Commands { get; } = new List<IUICommand>();
        public uint DefaultCommandIndex { get; set; }
        public uint CancelCommandIndex { get; set; }

        // The host answers a shown dialog through this event (it stands for the user).
        public static event EventHandler<MessageDialog> Shown;
        private readonly TaskCompletionSource<IUICommand> m_result = new TaskCompletionSource<IUICommand>(TaskCreationOptions.RunContinuationsAsynchronously);

        public IAsyncOperation<IUICommand> ShowAsync()
        {
            Shown?.Invoke(null, this);
            return m_result.Task.AsAsyncOperation();
        }

        public void Choose(int index)
        {
            IUICommand command = index >= 0 && index < Commands.Count ? Commands[index] : null;
            command?.Invoked?.Invoke(command);
            m_result.TrySetResult(command);
        }
    }
}

namespace Windows.UI.Xaml
{
    public enum Visibility { Visible = 0, Collapsed = 1 }
    public enum FocusState { Unfocused = 0, Pointer = 1, Keyboard = 2, Programmatic = 3 }
    public enum HorizontalAlignment { Left = 0, Center = 1, Right = 2, Stretch = 3 }
    public enum VerticalAlignment { Top = 0, Center = 1, Bottom = 2, Stretch = 3 }
    public enum GridUnitType { Auto = 0, Pixel = 1, Star = 2 }
    public enum ElementTheme { Default = 0, Light = 1, Dark = 2 }
    public enum TextWrapping { NoWrap = 1, Wrap = 2, WrapWholeWords = 3 }
    public enum TextAlignment { Center = 0, Left = 1, Right = 2, Justify = 3 }
    public enum FlowDirection { LeftToRight = 0, RightToLeft = 1 }

    public struct Thickness
    {
        public double Left, Top, Right, Bottom;
        public Thickness(double uniform) { Left = Top = Right = Bottom = uniform; }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    }

    public struct CornerRadius
    {
        public double TopLeft, TopRight, BottomRight, BottomLeft;
        public CornerRadius(double uniform) { TopLeft = TopRight = BottomRight = BottomLeft = uniform; }
    }

    public struct GridLength
    {
        public GridLength(double pixels) : this(pixels, GridUnitType.Pixel) { }
        public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan) { TimeSpan = timeSpan; HasTimeSpan = true; }
        public bool HasTimeSpan { get; }
        public TimeSpan TimeSpan { get; }
    }

    public sealed class DependencyProperty
    {
        internal readonly string Name;
        internal DependencyProperty(string name) { Name = name; }
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> m_values = new Dictionary<DependencyProperty, object>();
        public CoreDispatcher Dispatcher => CoreDispatcher.Main;
        /// <summary>
        /// An unset property reads as null in this stub, unlike UWP, which returns the property's
        /// default value. Any thread may read or write here under the lock, where UWP throws when
        /// the call comes from a thread other than the object's own.
        /// </summary>
        public object GetValue(DependencyProperty dp) { lock (m_values) return m_values.TryGetValue(dp, out var v) ? v : null; }
        public void SetValue(DependencyProperty dp, object value) { lock (m_values) m_values[dp] = value; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);
    public delegate void ExceptionRoutedEventHandler(object sender, ExceptionRoutedEventArgs e);
    public delegate void UnhandledExceptionEventHandler(object sender, UnhandledExceptionEventArgs e);
    public delegate void SuspendingEventHandler(object sender, SuspendingEventArgs e);

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; set; }
    }

    public sealed class SizeChangedEventArgs : RoutedEventArgs
    {
        public SizeChangedEventArgs(Size previousSize, Size newSize) { PreviousSize = previousSize; NewSize = newSize; }
        public Size PreviousSize { get; }
        public Size NewSize { get; }
    }

    public class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        public ExceptionRoutedEventArgs(string message) { ErrorMessage = message; }
        public string ErrorMessage { get; }
    }

    public sealed class UnhandledExceptionEventArgs : EventArgs
    {
        public UnhandledExceptionEventArgs(Exception exception) { Exception = exception; Message = exception?.Message; }
        public Exception Exception { get; }
        public string Message { get; }
        public bool Handled { get; set; }
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        public double Opacity { get; set; } = 1.0;
        public bool IsHitTestVisible { get; set; } = true;
        public bool IsTapEnabled { get; set; } = true;
        public Transform RenderTransform { get; set; }
        public Size RenderSize { get; internal set; }
        public event Windows.UI.Xaml.Input.TappedEventHandler Tapped;
        public event Windows.UI.Xaml.Input.KeyEventHandler KeyDown;
        public event RoutedEventHandler GotFocus;

        /// <summary>
        /// The visual argument is ignored and the result maps every point to itself, whereas UWP
        /// computes the offset between the two elements.
        /// </summary>
        public GeneralTransform TransformToVisual(UIElement visual) => new TranslateTransform();
        /// <summary>
        /// This does nothing in the stub. Layout here runs synchronously through Arrange whenever a
        /// size or parent changes.
        /// </summary>
        public void UpdateLayout() { }

        // The host's part: the user taps the element or presses a key on it.
        public void RaiseTapped()
        {
            if (IsTapEnabled && IsHitTestVisible && Visibility == Visibility.Visible)
                Tapped?.Invoke(this, new Windows.UI.Xaml.Input.TappedRoutedEventArgs { OriginalSource = this });
        }

        // Focus moving to an element bubbles GotFocus up through its parents.
        internal void RaiseGotFocus()
        {
            var args = new RoutedEventArgs { OriginalSource = this };
            for (DependencyObject e = this; e is UIElement u; e = (u as FrameworkElement)?.Parent) u.GotFocus?.Invoke(u, args);
        }

        public void RaiseKeyDown(Windows.System.VirtualKey key) => KeyDown?.Invoke(this, new Windows.UI.Xaml.Input.KeyRoutedEventArgs { Key = key, OriginalSource = this });
    }

    public class FrameworkElement : UIElement
    {
        private double m_width = double.NaN, m_height = double.NaN;
        public string Name { get; set; }
        public object Tag { get; set; }
        public object DataContext { get; set; }
        public double MinWidth { get; set; }
        public double MinHeight { get; set; }
        public double MaxWidth { get; set; } = double.PositiveInfinity;
        public double MaxHeight { get; set; } = double.PositiveInfinity;
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public Style Style { get; set; }
        public ElementTheme RequestedTheme { get; set; }
        public FlowDirection FlowDirection { get; set; }
        public DependencyObject Parent { get; internal set; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();

        public double Width { get => m_width; set { m_width = value; Arrange(); } }
        public double Height { get => m_height; set { m_height = value; Arrange(); } }
        public double ActualWidth { get; private set; }
        public double ActualHeight { get; private set; }

        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;
        public event SizeChangedEventHandler SizeChanged;

        // Layout stand-in: an element takes its own size, or fills its parent, or the window.
        internal virtual Size Available()
        {
            if (Parent is FrameworkElement p) return new Size(p.ActualWidth, p.ActualHeight);
            var b = Window.Current?.Bounds ?? new Rect(0, 0, 0, 0);
            return new Size(b.Width, b.Height);
        }

        internal void Arrange()
        {
            var avail = Available();
            double w = double.IsNaN(m_width) ? avail.Width : m_width, h = double.IsNaN(m_height) ? avail.Height : m_height;
            w = Math.Max(MinWidth, Math.Min(MaxWidth, w)); h = Math.Max(MinHeight, Math.Min(MaxHeight, h));
            if (w == ActualWidth && h == ActualHeight) return;
            var old = new Size(ActualWidth, ActualHeight);
            ActualWidth = w; ActualHeight = h; RenderSize = new Size(w, h);
            SizeChanged?.Invoke(this, new SizeChangedEventArgs(old, RenderSize));
            foreach (var child in LogicalChildren()) child.Arrange();
        }

        internal virtual IEnumerable<FrameworkElement> LogicalChildren() => Enumerable.Empty<FrameworkElement>();

        internal void Detach()
        {
            Parent = null;
            Unloaded?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }

        internal void Attach(DependencyObject parent)
        {
            Parent = parent;
            Arrange();
            // As in XAML, Loaded comes later, from the UI thread, once the element is in the live tree.
            CoreDispatcher.Main.RunAsync(CoreDispatcherPriority.Low, () => { if (Parent == parent) Loaded?.Invoke(this, new RoutedEventArgs { OriginalSource = this }); });
        }

        public object FindName(string name)
        {
            if (Name == name) return this;
            foreach (var c in LogicalChildren()) { var f = c.FindName(name); if (f != null) return f; }
            return null;
        }
    }

    public sealed class ResourceDictionary : Dictionary<object, object> { }

    public sealed class Setter
    {
        public DependencyProperty Property { get; set; }
        public object Value { get; set; }
    }

    public sealed class Style
    {
        public Style() { }
        public Style(Type targetType) { TargetType = targetType; }
        public Type TargetType { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();
    }

    public sealed class Window
    {
        private static Window s_current;
        private UIElement m_content;
        internal Window() { }

        // The host creates the window, as a UWP app's Application does.
        public static Window Current => s_current ?? (s_current = new Window());
        public CoreWindow CoreWindow => Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow;
        public CoreDispatcher Dispatcher => CoreWindow.Dispatcher;
        public Rect Bounds => CoreWindow.Bounds;
        public bool Visible { get; private set; }

        public UIElement Content
        {
            get => m_content;
            set { (m_content as FrameworkElement)?.Detach(); m_content = value; (m_content as FrameworkElement)?.Attach(null); }
        }

        public event WindowSizeChangedEventHandler SizeChanged
        {
            add { CoreWindow.SizeChanged += (s, e) => value(this, e); }
            // A handler added here can never be removed in this stub, unlike UWP, where remove
            // detaches it.
            remove { }
        }

        public void Activate() { Visible = true; CoreWindow.RaiseActivated(CoreWindowActivationState.CodeActivated); }
    }

    public delegate void WindowSizeChangedEventHandler(object sender, WindowSizeChangedEventArgs e);

    public class Application
    {
        private static Application s_current;

        // Set by the host when it creates its Application; reading it before that fails, as outside a XAML app.
        public static Application Current
        {
            get => s_current ?? throw new InvalidOperationException("No XAML Application has been created.");
            set => s_current = value;
        }

        public event SuspendingEventHandler Suspending;
        public event EventHandler<object> Resuming;
        public event UnhandledExceptionEventHandler UnhandledException;

        // The host's part: the app's lifecycle and its unhandled errors.
        public void RaiseSuspending() => Suspending?.Invoke(this, new SuspendingEventArgs());
        public void RaiseResuming() => Resuming?.Invoke(this, null);
        public void RaiseUnhandledException(Exception e) => UnhandledException?.Invoke(this, new UnhandledExceptionEventArgs(e));
    }

    public sealed class DispatcherTimer
    {
        private Timer m_timer;
        public TimeSpan Interval { get; set; }
        public bool IsEnabled => m_timer != null;
        public event EventHandler<object> Tick;

        public void Start()
        {
            Stop();
            long ms = Math.Max(1, (long)Interval.TotalMilliseconds);
            m_timer = new Timer(_ => CoreDispatcher.Main.RunAsync(CoreDispatcherPriority.Normal, () => { if (m_timer != null) Tick?.Invoke(this, null); }), null, ms, ms);
        }

        public void Stop()
        {
            m_timer?.Dispose();
            m_timer = null;
        }
    }
}

namespace Windows.UI.Xaml.Input
{
    public delegate void TappedEventHandler(object sender, TappedRoutedEventArgs e);
    public delegate void KeyEventHandler(object sender, KeyRoutedEventArgs e);

    public sealed class TappedRoutedEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
        /// <summary>
        /// This always gives (0,0) whatever element is passed, whereas UWP gives the tap's position
        /// relative to it.
        /// </summary>
        public Point GetPosition(UIElement relativeTo) => new Point();
    }

    public sealed class KeyRoutedEventArgs : RoutedEventArgs
    {
        public Windows.System.VirtualKey Key { get; set; }
        public bool Handled { get; set; }
    }
}

namespace Windows.System
{
    public enum VirtualKey { None = 0, Back = 8, Enter = 13, Escape = 27, Space = 32, Left = 37, Up = 38, Right = 39, Down = 40, GamepadA = 195, GamepadB = 196 }
}

namespace Windows.UI.Xaml.Navigation
{
    public enum NavigationMode { New = 0, Back = 1, Forward = 2, Refresh = 3 }

    public sealed class NavigationEventArgs : EventArgs
    {
        public object Parameter { get; set; }
        public NavigationMode NavigationMode { get; set; }
        public Uri Uri { get; set; }
    }
}

namespace Windows.UI.Xaml.Automation
{
    public static class AutomationProperties
    {
        private static readonly DependencyProperty s_automationId = new DependencyProperty("AutomationId");
        public static void SetAutomationId(DependencyObject element, string value) => element.SetValue(s_automationId, value);
        public static string GetAutomationId(DependencyObject element) => element.GetValue(s_automationId) as string;
    }
}

namespace Windows.UI.Xaml.Media
{
    public enum Stretch { None = 0, Fill = 1, Uniform = 2, UniformToFill = 3 }

    public class Brush : DependencyObject { }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }

    public class ImageSource : DependencyObject { }

    public class GeneralTransform : DependencyObject
    {
        /// <summary>
        /// The point is returned unchanged, with no offset applied, unlike a real transform.
        /// </summary>
        public Point TransformPoint(Point point) => point;
    }

    public class Transform : GeneralTransform { }

    public sealed class TranslateTransform : Transform
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public static class VisualTreeHelper
    {
        public static DependencyObject GetParent(DependencyObject reference) => (reference as FrameworkElement)?.Parent is FrameworkElement p ? p : null;
        public static int GetChildrenCount(DependencyObject reference) => (reference as FrameworkElement)?.LogicalChildren().Count() ?? 0;
        public static DependencyObject GetChild(DependencyObject reference, int childIndex) => ((FrameworkElement)reference).LogicalChildren().ElementAt(childIndex);
        /// <summary>
        /// The window argument is ignored. Every popup in this process that is currently open is
        /// returned.
        /// </summary>
        public static IReadOnlyList<Popup> GetOpenPopups(Window window) { lock (Popup.s_open) return Popup.s_open.ToList(); }

        // Every element under the point in the subtree, topmost first; elements are laid out at their parent's origin.
        public static IEnumerable<UIElement> FindElementsInHostCoordinates(Point intersectingPoint, UIElement subtree)
        {
            var found = new List<UIElement>();
            void Walk(FrameworkElement e)
            {
                if (e == null || e.Visibility != Visibility.Visible || !e.IsHitTestVisible) return;
                if (intersectingPoint.X < 0 || intersectingPoint.Y < 0 || intersectingPoint.X > e.ActualWidth || intersectingPoint.Y > e.ActualHeight) return;
                found.Add(e);
                foreach (var c in e.LogicalChildren()) Walk(c);
            }
            Walk(subtree as FrameworkElement);
            found.Reverse();
            return found;
        }
    }
}

namespace Windows.UI.Xaml.Media.Imaging
{
    public sealed class BitmapImage : ImageSource
    {
        public BitmapImage() { }
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }
        public Uri UriSource { get; set; }
        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }

        // Reads the width and height from a PNG header; other formats keep 0.
        public void SetSource(IRandomAccessStream streamSource)
        {
            var s = global::System.IO.WindowsRuntimeStreamExtensions.AsStream(streamSource);
            var head = new byte[24];
            s.Position = 0;
            if (s.Read(head, 0, 24) == 24 && head[1] == 'P' && head[2] == 'N' && head[3] == 'G')
            {
                PixelWidth = (head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19];
                PixelHeight = (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23];
            }
        }
    }
}

namespace Windows.UI.Xaml.Media.Animation
{
    public enum FillBehavior { HoldEnd = 0, Stop = 1 }

    public class Timeline : DependencyObject
    {
        public Duration Duration { get; set; }
        public FillBehavior FillBehavior { get; set; }
        public event EventHandler<object> Completed;
        internal void RaiseCompleted() => Completed?.Invoke(this, null);
    }

    // Nothing is drawn, so an animation sets its end value at once.
    public sealed class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
    }

    public sealed class Storyboard : Timeline
    {
        private static readonly DependencyProperty s_target = new DependencyProperty("Storyboard.Target");
        private static readonly DependencyProperty s_property = new DependencyProperty("Storyboard.TargetProperty");
        public IList<Timeline> Children { get; } = new List<Timeline>();
        public static void SetTarget(Timeline timeline, DependencyObject target) => timeline.SetValue(s_target, target);
        public static void SetTargetProperty(Timeline timeline, string path) => timeline.SetValue(s_property, path);

        public void Begin()
        {
            foreach (var child in Children)
            {
                if (child is DoubleAnimation a && a.To.HasValue && child.GetValue(s_target) is object target)
                    target.GetType().GetProperty((string)child.GetValue(s_property))?.SetValue(target, a.To.Value);
                child.RaiseCompleted();
            }
            RaiseCompleted();
        }
    }
}

namespace Windows.UI.Xaml.Controls
{
    public enum Orientation { Vertical = 0, Horizontal = 1 }
    public enum ContentDialogResult { None = 0, Primary = 1, Secondary = 2 }
    public enum MediaElementState { Closed = 0, Opening = 1, Buffering = 2, Playing = 3, Paused = 4, Stopped = 5 }

    public class Control : FrameworkElement
    {
        public static DependencyProperty BackgroundProperty { get; } = new DependencyProperty("Background");
        public static DependencyProperty BorderThicknessProperty { get; } = new DependencyProperty("BorderThickness");
        public static DependencyProperty PaddingProperty { get; } = new DependencyProperty("Padding");
        public Brush Background { get; set; }
        public Brush Foreground { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public Thickness Padding { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsTabStop { get; set; } = true;
        public FocusState FocusState { get; private set; }
        public int TabIndex { get; set; }
        /// <summary>
        /// This always moves focus and returns true, unlike UWP, which returns false and leaves
        /// focus alone for a disabled, hidden or non-tab-stop control.
        /// </summary>
        public bool Focus(FocusState value) { FocusState = value; RaiseGotFocus(); return true; }
    }

    public static class Canvas
    {
        private static readonly DependencyProperty s_zIndex = new DependencyProperty("Canvas.ZIndex");
        public static void SetZIndex(UIElement element, int value) => element.SetValue(s_zIndex, value);
        public static int GetZIndex(UIElement element) => element.GetValue(s_zIndex) is int i ? i : 0;
    }

    public class ContentControl : Control
    {
        private object m_content;
        public object Content
        {
            get => m_content;
            set { (m_content as FrameworkElement)?.Detach(); m_content = value; (m_content as FrameworkElement)?.Attach(this); }
        }
        internal override IEnumerable<FrameworkElement> LogicalChildren() => m_content is FrameworkElement f ? new[] { f } : Enumerable.Empty<FrameworkElement>();
    }

    public class UserControl : Control
    {
        private UIElement m_content;
        public UIElement Content
        {
            get => m_content;
            set { (m_content as FrameworkElement)?.Detach(); m_content = value; (m_content as FrameworkElement)?.Attach(this); }
        }
        internal override IEnumerable<FrameworkElement> LogicalChildren() => m_content is FrameworkElement f ? new[] { f } : Enumerable.Empty<FrameworkElement>();
    }

    public class Page : UserControl
    {
        public Frame Frame { get; internal set; }
    }

    public class Frame : ContentControl { }

    public sealed class UIElementCollection : Collection<UIElement>
    {
        private readonly FrameworkElement m_owner;
        internal UIElementCollection(FrameworkElement owner) { m_owner = owner; }
        protected override void InsertItem(int index, UIElement item) { base.InsertItem(index, item); (item as FrameworkElement)?.Attach(m_owner); }
        protected override void SetItem(int index, UIElement item) { (this[index] as FrameworkElement)?.Detach(); base.SetItem(index, item); (item as FrameworkElement)?.Attach(m_owner); }
        protected override void RemoveItem(int index) { var old = this[index]; base.RemoveItem(index); (old as FrameworkElement)?.Detach(); }
        protected override void ClearItems() { var old = this.ToList(); base.ClearItems(); foreach (var o in old) (o as FrameworkElement)?.Detach(); }
    }

    public class Panel : FrameworkElement
    {
        public Panel() { Children = new UIElementCollection(this); }
        public UIElementCollection Children { get; }
        public Brush Background { get; set; }
        internal override IEnumerable<FrameworkElement> LogicalChildren() => Children.OfType<FrameworkElement>().ToList();
    }

    public sealed class RowDefinition { public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star); }
    public sealed class ColumnDefinition { public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star); }

    public class Grid : Panel
    {
        private static readonly DependencyProperty s_row = new DependencyProperty("Grid.Row"), s_column = new DependencyProperty("Grid.Column");
        private static readonly DependencyProperty s_rowSpan = new DependencyProperty("Grid.RowSpan"), s_columnSpan = new DependencyProperty("Grid.ColumnSpan");
        /// <summary>
        /// Row and column definitions take no part in layout in this stub. Every child is sized
        /// from the whole grid.
        /// </summary>
        public IList<RowDefinition> RowDefinitions { get; } = new List<RowDefinition>();
        public IList<ColumnDefinition> ColumnDefinitions { get; } = new List<ColumnDefinition>();
        public static void SetRow(FrameworkElement element, int value) => element.SetValue(s_row, value);
        public static int GetRow(FrameworkElement element) => element.GetValue(s_row) as int? ?? 0;
        public static void SetColumn(FrameworkElement element, int value) => element.SetValue(s_column, value);
        public static int GetColumn(FrameworkElement element) => element.GetValue(s_column) as int? ?? 0;
        public static void SetRowSpan(FrameworkElement element, int value) => element.SetValue(s_rowSpan, value);
        public static void SetColumnSpan(FrameworkElement element, int value) => element.SetValue(s_columnSpan, value);
    }

    public sealed class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public sealed class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
        public TextWrapping TextWrapping { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public double FontSize { get; set; } = 14;
        public Brush Foreground { get; set; }
    }

    public sealed class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
        public Stretch Stretch { get; set; } = Stretch.Uniform;
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;

        // The host's part: the user clicks the button.
        public void RaiseClick()
        {
            if (IsEnabled) Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            RaiseTapped();
        }
    }

    public sealed class ContentDialog : ContentControl
    {
        public object Title { get; set; }
        public string PrimaryButtonText { get; set; }
        public string SecondaryButtonText { get; set; }
        public string CloseButtonText { get; set; }
        private TaskCompletionSource<ContentDialogResult> m_result;

        // The host answers a shown dialog through this event (it stands for the user).
        public static event EventHandler<ContentDialog> Shown;

        /// <summary>
        /// Opening a second dialog while one is showing is allowed here, unlike UWP, which throws
        /// when another ContentDialog is already open. Each call replaces the pending result, so an
        /// earlier unanswered ShowAsync is never completed.
        /// </summary>
        public IAsyncOperation<ContentDialogResult> ShowAsync()
        {
            m_result = new TaskCompletionSource<ContentDialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            var shown = m_result.Task;
            Shown?.Invoke(null, this);
            return shown.AsAsyncOperation();
        }

        public void Answer(ContentDialogResult result) => m_result?.TrySetResult(result);
        public void Hide() => Answer(ContentDialogResult.None);
    }

    public sealed class NotifyEventArgs
    {
        public NotifyEventArgs(string value, Uri callingUri) { Value = value; CallingUri = callingUri; }
        public string Value { get; }
        public Uri CallingUri { get; }
    }

    public sealed class WebViewNavigationStartingEventArgs
    {
        internal WebViewNavigationStartingEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class WebViewContentLoadingEventArgs
    {
        internal WebViewContentLoadingEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
    }

    public sealed class WebViewDOMContentLoadedEventArgs
    {
        internal WebViewDOMContentLoadedEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
    }

    public sealed class WebViewNavigationCompletedEventArgs
    {
        internal WebViewNavigationCompletedEventArgs(Uri uri, bool success) { Uri = uri; IsSuccess = success; }
        public Uri Uri { get; }
        public bool IsSuccess { get; }
        /// <summary>
        /// This is always Unknown here, even for a failed load, whereas UWP reports the actual
        /// error status.
        /// </summary>
        public Windows.Web.WebErrorStatus WebErrorStatus => Windows.Web.WebErrorStatus.Unknown;
    }

    // A web view with no engine: it loads the page's content (through the resolver for local stream URIs),
    // raises the navigation events in order, records the scripts it is asked to run, and lets the host
    // stand in for the page's own window.external.notify calls.
    public sealed class WebView : FrameworkElement
    {
        private int m_navigation;
        public Uri Source { get; private set; }
        public string Content { get; private set; }
        public Color DefaultBackgroundColor { get; set; }
        public List<string> InvokedScripts { get; } = new List<string>();

        public event TypedEventHandler<WebView, WebViewNavigationStartingEventArgs> NavigationStarting;
        public event TypedEventHandler<WebView, WebViewContentLoadingEventArgs> ContentLoading;
        public event TypedEventHandler<WebView, WebViewDOMContentLoadedEventArgs> DOMContentLoaded;
        public event TypedEventHandler<WebView, WebViewNavigationCompletedEventArgs> NavigationCompleted;
        public event NotifyEventHandler ScriptNotify;
        public event LoadCompletedEventHandler LoadCompleted;
        public FocusState FocusState { get; private set; }
        public bool Focus(FocusState value) { FocusState = value; RaiseGotFocus(); return true; }

        /// <summary>
        /// No content is fetched for a plain URI. The events report success and Content becomes
        /// null.
        /// </summary>
        public void Navigate(Uri source) => Load(source, () => Task.FromResult<string>(null));
        public void NavigateToString(string text) => Load(null, () => Task.FromResult(text));

        public void NavigateToLocalStreamUri(Uri source, Windows.Web.IUriToStreamResolver streamResolver) => Load(source, async () =>
        {
            var input = await streamResolver.UriToStreamAsync(source);
            if (input == null) return null;
            using (var reader = new global::System.IO.StreamReader(global::System.IO.WindowsRuntimeStreamExtensions.AsStreamForRead(input)))
                return await reader.ReadToEndAsync();
        });

        public Uri BuildLocalStreamUri(string contentIdentifier, string relativePath) => new Uri("ms-local-stream://" + contentIdentifier + "/" + relativePath.TrimStart('/'));

        private void Load(Uri uri, Func<Task<string>> content)
        {
            int id = Interlocked.Increment(ref m_navigation);
            CoreDispatcher.Main.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                var starting = new WebViewNavigationStartingEventArgs(uri);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel) return;
                bool ok = true;
                try { Content = await content(); } catch (Exception) { ok = false; }
                if (id != m_navigation) return;
                Source = uri;
                if (ok) ContentLoading?.Invoke(this, new WebViewContentLoadingEventArgs(uri));
                if (ok) DOMContentLoaded?.Invoke(this, new WebViewDOMContentLoadedEventArgs(uri));
                NavigationCompleted?.Invoke(this, new WebViewNavigationCompletedEventArgs(uri, ok));
                if (ok) LoadCompleted?.Invoke(this, new Windows.UI.Xaml.Navigation.NavigationEventArgs { Uri = uri });
            });
        }

        /// <summary>
        /// The script is not run. The call is recorded and an empty string is returned, unlike UWP,
        /// which returns the script's result or fails when the function does not exist.
        /// </summary>
        public IAsyncOperation<string> InvokeScriptAsync(string scriptName, IEnumerable<string> arguments)
        {
            lock (InvokedScripts) InvokedScripts.Add(scriptName + "(" + string.Join(",", arguments ?? Enumerable.Empty<string>()) + ")");
            return Task.FromResult(string.Empty).AsAsyncOperation();
        }

        public void Stop() { Interlocked.Increment(ref m_navigation); }

        // The host's part: the page calls window.external.notify(value).
        public void RaiseScriptNotify(string value) =>
            CoreDispatcher.Main.RunAsync(CoreDispatcherPriority.Normal, () => ScriptNotify?.Invoke(this, new NotifyEventArgs(value, Source)));
    }

    public delegate void NotifyEventHandler(object sender, NotifyEventArgs e);
    public delegate void LoadCompletedEventHandler(object sender, Windows.UI.Xaml.Navigation.NavigationEventArgs e);

    // A media element with no decoder: Play opens the source, plays it and ends it after its duration
    // (NaturalDurationOverride, one second by default), raising MediaOpened, CurrentStateChanged and MediaEnded.
    public sealed class MediaElement : FrameworkElement
    {
        private CancellationTokenSource m_playing;
        public Uri Source { get; set; }
        public bool AutoPlay { get; set; } = true;
        public bool IsMuted { get; set; }
        public double Volume { get; set; } = 0.5;
        public TimeSpan Position { get; set; }
        public Stretch Stretch { get; set; }
        public MediaElementState CurrentState { get; private set; }
        public TimeSpan NaturalDurationOverride { get; set; } = TimeSpan.FromSeconds(1);
        public Duration NaturalDuration => new Duration(NaturalDurationOverride);

        public event RoutedEventHandler MediaOpened;
        public event RoutedEventHandler MediaEnded;
        public event ExceptionRoutedEventHandler MediaFailed;
        public event RoutedEventHandler CurrentStateChanged;

        private void SetState(MediaElementState state) { CurrentState = state; CurrentStateChanged?.Invoke(this, new RoutedEventArgs { OriginalSource = this }); }

        /// <summary>
        /// The stream and MIME type are ignored in this stub. Play still requires Source to be set,
        /// or it raises MediaFailed.
        /// </summary>
        public void SetSource(IRandomAccessStream stream, string mimeType) { }

        public void Play()
        {
            if (Source == null) { MediaFailed?.Invoke(this, new ExceptionRoutedEventArgs("No source.")); return; }
            var cts = new CancellationTokenSource();
            m_playing?.Cancel();
            m_playing = cts;
            CoreDispatcher.Main.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                if (CurrentState != MediaElementState.Paused) { MediaOpened?.Invoke(this, new RoutedEventArgs { OriginalSource = this }); }
                SetState(MediaElementState.Playing);
                var left = NaturalDurationOverride - Position;
                try { if (left > TimeSpan.Zero) await Task.Delay(left, cts.Token); } catch (TaskCanceledException) { return; }
                if (cts.IsCancellationRequested) return;
                Position = NaturalDurationOverride;
                SetState(MediaElementState.Stopped);
                MediaEnded?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            });
        }

        public void Pause() { m_playing?.Cancel(); SetState(MediaElementState.Paused); }
        public void Stop() { m_playing?.Cancel(); Position = TimeSpan.Zero; SetState(MediaElementState.Stopped); }
    }
}

namespace Windows.UI.Xaml.Controls.Primitives
{
    public sealed class Popup : FrameworkElement
    {
        internal static readonly List<Popup> s_open = new List<Popup>();
        private UIElement m_child;
        private bool m_open;
        public double HorizontalOffset { get; set; }
        public double VerticalOffset { get; set; }
        public bool IsLightDismissEnabled { get; set; }
        public event EventHandler<object> Opened;
        public event EventHandler<object> Closed;

        public UIElement Child
        {
            get => m_child;
            set { (m_child as FrameworkElement)?.Detach(); m_child = value; if (m_open) (m_child as FrameworkElement)?.Attach(this); }
        }

        public bool IsOpen
        {
            get => m_open;
            set
            {
                if (m_open == value) return;
                m_open = value;
                Arrange();
                if (value) (m_child as FrameworkElement)?.Attach(this); else (m_child as FrameworkElement)?.Detach();
                lock (s_open) { if (value) s_open.Add(this); else s_open.Remove(this); }
                if (value) Opened?.Invoke(this, null); else Closed?.Invoke(this, null);
            }
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren() => m_open && m_child is FrameworkElement f ? new[] { f } : Enumerable.Empty<FrameworkElement>();
    }
}

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shell;

namespace MireBex.CustomControl
{
    /// <summary>
    /// A top-level window that draws its own caption buttons over the top-right corner of its
    /// content (full screen, minimise, maximise, close; full screen shows only "leave full
    /// screen" and close). The template is "AppWindow.Template" in Themes/Shared.xaml.
    /// </summary>
    public class AppWindow : Window
    {
        /// <summary>Height of the band at the top that moves the window when dragged.</summary>
        private const double DragBand = 56;
        /// <summary>A maximised window reaches past the screen by its frame; this keeps the content on it.</summary>
        private const double MaximizedInset = 8;

        private bool _isFullScreen;
        private WindowState _stateBeforeFullScreen;
        private ResizeMode _resizeBeforeFullScreen;
        private Border _root;
        private ButtonBase _fullScreenButton, _minimizeButton, _maximizeButton;

        public event EventHandler FullScreenChanged;

        public AppWindow()
        {
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 0,
                GlassFrameThickness = new Thickness(0),
                ResizeBorderThickness = new Thickness(6),
                UseAeroCaptionButtons = false
            });
            SetResourceReference(TemplateProperty, "AppWindow.Template");
            SetResourceReference(BackgroundProperty, "Brush.Background");
            SetResourceReference(ForegroundProperty, "Brush.Text");
        }

        /// <summary>Borderless and maximised over the whole screen when true.</summary>
        public bool IsFullScreen
        {
            get { return _isFullScreen; }
            set
            {
                if (value == _isFullScreen) return;
                _isFullScreen = value;
                if (value)
                {
                    _stateBeforeFullScreen = WindowState;
                    _resizeBeforeFullScreen = ResizeMode;
                    WindowStyle = WindowStyle.None;
                    ResizeMode = ResizeMode.NoResize;
                    // Maximising anew after the style change makes the window cover the taskbar.
                    WindowState = WindowState.Normal;
                    WindowState = WindowState.Maximized;
                }
                else
                {
                    WindowStyle = WindowStyle.SingleBorderWindow;
                    ResizeMode = _resizeBeforeFullScreen;
                    WindowState = _stateBeforeFullScreen;
                }
                UpdateCaption();
                FullScreenChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _root = GetTemplateChild("PART_Root") as Border;
            _fullScreenButton = Wire("PART_FullScreen", () => IsFullScreen = !IsFullScreen);
            _minimizeButton = Wire("PART_Minimize", () => WindowState = WindowState.Minimized);
            _maximizeButton = Wire("PART_Maximize", ToggleMaximized);
            Wire("PART_Close", Close);
            UpdateCaption();
        }

        private ButtonBase Wire(string name, Action action)
        {
            var button = GetTemplateChild(name) as ButtonBase;
            if (button != null) button.Click += (s, e) => action();
            return button;
        }

        private void ToggleMaximized() =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            UpdateCaption();
        }

        /// <summary>Dragging the top band moves the window; a double click there maximises or restores it.</summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (e.Handled || IsFullScreen || e.GetPosition(this).Y > DragBand) return;
            if (e.ClickCount == 2)
            {
                if (CanResize) ToggleMaximized();
            }
            else if (WindowState == WindowState.Normal)
            {
                DragMove();
            }
        }

        private bool CanResize => ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip;

        private void UpdateCaption()
        {
            var maximized = WindowState == WindowState.Maximized;
            if (_root != null)
                _root.Padding = new Thickness(maximized && !IsFullScreen ? MaximizedInset : 0);
            if (_fullScreenButton != null)
            {
                _fullScreenButton.Visibility = IsFullScreen || CanResize ? Visibility.Visible : Visibility.Collapsed;
                _fullScreenButton.Content = IsFullScreen ? "\uE73F" : "\uE740";
            }
            if (_minimizeButton != null)
                _minimizeButton.Visibility = !IsFullScreen && ResizeMode != ResizeMode.NoResize ? Visibility.Visible : Visibility.Collapsed;
            if (_maximizeButton != null)
            {
                _maximizeButton.Visibility = !IsFullScreen && CanResize ? Visibility.Visible : Visibility.Collapsed;
                _maximizeButton.Content = maximized ? "\uE923" : "\uE922";
            }
        }
    }
}

/*
 * Builds a message or confirmation box from the given title, text and button labels, and tints its
 * icon tile by Kind. A null cancelText gives a single-button box, and OK accepts the dialog
 * through OnOk.
 */
using System.Windows;
using MireBex.CustomControl;

namespace MireBex.Views.Dialogs
{
    public partial class MessageDialog : DialogWindow
    {
        public enum Kind { Info, Question, Danger }

        public MessageDialog(string title, string message, Kind kind, string okText, string cancelText)
        {
            InitializeComponent();
            Title = title;
            MessageText.Text = message;
            OkButton.Content = okText;
            if (cancelText == null) CancelButton.Visibility = Visibility.Collapsed;
            else CancelButton.Content = cancelText;

            // Tone of the icon tile: success for info, accent for a question,
            // danger for destructive.
            switch (kind)
            {
                case Kind.Danger:
                    // SetResourceReference keeps these brushes bound to their resource keys, so
                    // they follow a later change of those resources. The icon geometry is looked
                    // up once with FindResource.
                    IconTile.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Brush.DangerSoft");
                    KindIcon.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Brush.Danger");
                    KindIcon.Data = (System.Windows.Media.Geometry)FindResource("Icon.TriangleAlert");
                    // The danger button style is applied only when there is a cancel choice, so a
                    // single-button danger message keeps the normal OK style.
                    if (cancelText != null) OkButton.Style = (System.Windows.Style)FindResource("Btn.Danger");
                    break;
                case Kind.Question:
                    IconTile.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Brush.AccentSoft");
                    KindIcon.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Brush.AccentText");
                    KindIcon.Data = (System.Windows.Media.Geometry)FindResource("Icon.CircleAlert");
                    break;
                // Info and any value outside the enum fall to this branch.
                default:
                    IconTile.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Brush.SuccessSoft");
                    KindIcon.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Brush.Success");
                    KindIcon.Data = (System.Windows.Media.Geometry)FindResource("Icon.Info");
                    break;
            }
        }

        private void OnOk(object sender, RoutedEventArgs e) => Accept();
    }
}

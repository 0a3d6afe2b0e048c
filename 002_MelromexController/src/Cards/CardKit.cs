using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Melromex.Controller.Cards {
    /// <summary>The small pieces every form card wires the same way.</summary>
    public static class CardKit {
        /// <summary>
        /// The eye button toggles between the password box and a plain text box, carrying the
        /// value over; returns the reader of whichever is in use.
        /// </summary>
        public static Func<string> WireReveal(PasswordBox hidden, TextBox shown, Button eye) {
            eye.Click += (_, _) => {
                if (hidden.Visibility == Visibility.Visible) {
                    shown.Text = hidden.Password;
                    hidden.Visibility = Visibility.Collapsed;
                    shown.Visibility = Visibility.Visible;
                    eye.Content = "Hide";
                    shown.Focus();
                    shown.CaretIndex = shown.Text.Length;
                } else {
                    hidden.Password = shown.Text;
                    shown.Visibility = Visibility.Collapsed;
                    hidden.Visibility = Visibility.Visible;
                    eye.Content = "Show";
                    hidden.Focus();
                }
            };
            return () => hidden.Visibility == Visibility.Visible ? hidden.Password : shown.Text;
        }

        /// <summary>Enter in the field clicks the button, while the button is enabled.</summary>
        public static void OnEnter(UIElement field, Button button) {
            field.PreviewKeyDown += (_, e) => {
                if (e.Key != Key.Enter || !button.IsEnabled) return;
                e.Handled = true;
                button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            };
        }

        /// <summary>One line of status, coloured by a theme brush.</summary>
        public static void Status(TextBlock block, string message, string brushKey) {
            block.Text = message;
            block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        }

        public static void SetEnabled(bool on, params UIElement[] controls) {
            foreach (var c in controls) c.IsEnabled = on;
        }
    }
}

/*
 * Shows the signed-in account's name, email, role and picture, and lets the owner replace or
 * remove the picture, change their password, check for updates and sign out. Everything is read
 * through the shell's OperatorState. The card repaints when that state raises AccountChanged, and
 * it listens only between Loaded and Unloaded. Each password field is a masked box, a plain text
 * box and an eye button wired by CardKit.WireReveal, which yields the function the card reads the
 * typed value through. While a picture or password change is awaited, the affected controls are
 * disabled.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Melromex.Ui.Wpf;
using Microsoft.Win32;

namespace Melromex.Controller.Cards {
    /// <summary>Your account: picture, password, updates, sign out.</summary>
    public partial class ProfileView : UserControl {
        readonly MainWindow _shell;
        /// <summary>
        /// Getters returned by CardKit.WireReveal for the current, new and confirm fields; live
        /// validation and Save read the passwords only through these.
        /// </summary>
        readonly Func<string> _current, _next, _confirm;

        /// <summary>
        /// Read through the shell on each access rather than stored, so the card always uses
        /// whatever state the shell currently holds.
        /// </summary>
        OperatorState State => _shell.State;

        /// <summary>Paints itself and wires itself to account changes while shown.</summary>
        public ProfileView(MainWindow shell) {
            InitializeComponent();
            _shell = shell;

            Version.Text = "Melromex Operator " + MainWindow.VersionText;

            _current = CardKit.WireReveal(Current, CurrentShown, Eye1);
            _next = CardKit.WireReveal(Next, NextShown, Eye2);
            _confirm = CardKit.WireReveal(Confirm, ConfirmShown, Eye3);

            // Pressing Enter in any of the six password boxes, masked or shown, is routed to the
            // Save button.
            foreach (var field in new UIElement[] { Current, CurrentShown, Next, NextShown, Confirm, ConfirmShown }) {
                CardKit.OnEnter(field, Save);
            }

            // Every edit to the new or confirm field reruns Problem for live feedback; edits to
            // the current password do not.
            Next.PasswordChanged += (_, _) => PaintProblem();
            NextShown.TextChanged += (_, _) => PaintProblem();
            Confirm.PasswordChanged += (_, _) => PaintProblem();
            ConfirmShown.TextChanged += (_, _) => PaintProblem();

            // Subscribing on Loaded and unsubscribing on Unloaded keeps the long-lived state from
            // holding or repainting a card that is not shown; the repaint on Loaded picks up
            // changes made while it was hidden.
            Loaded += (_, _) => {
                State.AccountChanged += OnAccountChanged;
                Paint();
            };
            Unloaded += (_, _) => State.AccountChanged -= OnAccountChanged;

            // Paints once right away so the card has content before it is loaded.
            Paint();
        }

        void OnAccountChanged() {
            // AccountChanged may be raised off the UI thread, and Paint touches controls, so it is
            // queued on the dispatcher when this thread lacks access.
            if (Dispatcher.CheckAccess()) Paint();
            else Dispatcher.BeginInvoke(Paint);
        }

        /// <summary>Shows the account's name, email, role and picture; the remove button only shows while there is a picture.</summary>
        void Paint() {
            Avatar.DisplayName = State.DisplayName;
            Avatar.Picture = ProfileImages.Decode(State.Avatar);
            StaffName.Text = State.DisplayName;
            // Falls back to the email kept in settings while the state's own Email is empty.
            var email = State.Email.Length > 0 ? State.Email : State.Settings.Email;
            Meta.Text = string.IsNullOrEmpty(State.Staff?.Role) ? email : $"{email}  ·  {State.Staff.Role}";
            RemovePicture.Visibility = State.Avatar == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>One line of feedback for the picture and for signing out.</summary>
        void Say(string message, bool error = false) {
            // An empty message hides the line instead of leaving a blank row.
            Message.Visibility = message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            CardKit.Status(Message, message, error ? "ErrorDotBrush" : "SubtleBrush");
        }

        UIElement[] PictureControls => new UIElement[] { PictureButton, ChoosePicture, RemovePicture };

        async void ChoosePicture_Click(object sender, RoutedEventArgs e) {
            var picker = new OpenFileDialog {
                Title = "Choose a profile picture",
                Filter = "Pictures|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff;*.webp|All files|*.*",
                CheckFileExists = true
            };
            // Cancelling the dialog leaves the card and its message untouched.
            if (picker.ShowDialog(_shell) != true) return;

            byte[] jpeg = null;
            try {
                var bytes = await File.ReadAllBytesAsync(picker.FileName);
                jpeg = ProfileImages.SquareJpeg(bytes);
            } catch { }
            if (jpeg == null) {
                Say("That picture could not be read.", error: true);
                return;
            }

            // The picture buttons are locked only for the save itself, not while the file is read.
            CardKit.SetEnabled(false, PictureControls);
            Say("Saving the picture…");
            var saved = await State.SetAvatarAsync(jpeg);
            CardKit.SetEnabled(true, PictureControls);
            Say(saved ? "Picture updated." : "Could not save the picture.", error: !saved);
        }

        async void RemovePicture_Click(object sender, RoutedEventArgs e) {
            CardKit.SetEnabled(false, PictureControls);
            var removed = await State.RemoveAvatarAsync();
            CardKit.SetEnabled(true, PictureControls);
            Say(removed ? "Picture removed." : "Could not remove the picture.", error: !removed);
        }

        /// <summary>Every control the form renders, so one call locks the whole form.</summary>
        UIElement[] Fields => new UIElement[] {
            Save,
            Current, CurrentShown,
            Next, NextShown,
            Confirm, ConfirmShown,
            Eye1, Eye2, Eye3
        };

        /// <summary>What is wrong with a proposed new password, or "" while it is fine.</summary>
        internal static string Problem(string next, string again) {
            // Empty input counts as fine so a blank form shows no error. Length is checked first:
            // "abc" gives the length message even if confirm differs, while "abcdefgh" with
            // confirm "abcdefg" gives the mismatch message.
            if (next.Length > 0 && next.Length < 8) return "The new password needs at least 8 characters.";
            if (again.Length > 0 && again != next) return "The two new passwords do not match.";
            return "";
        }

        /// <summary>
        /// Uses the same Status line as Save, so a later edit replaces a Save result.
        /// </summary>
        void PaintProblem() => CardKit.Status(Status, Problem(_next(), _confirm()), "ErrorDotBrush");

        /// <summary>Tells the owner why the change did not happen and sets the form free.</summary>
        void Fail(string message) {
            CardKit.Status(Status, message, "ErrorDotBrush");
            // Re-enables the whole form even when validation failed before it was locked.
            CardKit.SetEnabled(true, Fields);
        }

        async void Save_Click(object sender, RoutedEventArgs e) {
            var current = _current();
            var next = _next();
            var confirm = _confirm();

            // Unlike Problem, Save treats empty fields as errors, checking in order: empties,
            // length, then mismatch.
            if (current.Length == 0 || next.Length == 0) {
                Fail("Fill in the current and the new password.");
                return;
            }
            if (next.Length < 8) {
                Fail("The new password needs at least 8 characters.");
                return;
            }
            if (next != confirm) {
                Fail("The two new passwords do not match.");
                return;
            }

            // Locking the form before the await stops a second click or Enter from starting
            // another change.
            CardKit.SetEnabled(false, Fields);
            CardKit.Status(Status, "Changing…", "SubtleBrush");

            var change = await State.ChangePasswordAsync(current, next);
            if (!change.Changed) {
                Fail(change.Message);
                return;
            }

            if (!change.SignedIn) {
                // The password changed and this session could not be renewed. Signing the owner
                // out is honest; leaving them signed in on a stale token is not.
                _shell.Sessions.CloseAll();
                _shell.Refresh();
                return;
            }

            // Both the masked and the shown boxes are cleared so no password stays in either after
            // success.
            foreach (var box in new PasswordBox[] { Current, Next, Confirm }) box.Password = "";
            foreach (var box in new TextBox[] { CurrentShown, NextShown, ConfirmShown }) box.Text = "";
            CardKit.SetEnabled(true, Fields);
            CardKit.Status(Status, change.Message, "LiveDotBrush");
        }

        void CheckUpdate_Click(object sender, RoutedEventArgs e) => UpdateService.CheckNow();

        /// <summary>
        /// Signing out is left entirely to the shell.
        /// </summary>
        void SignOut_Click(object sender, RoutedEventArgs e) => _shell.SignOut();
    }
}

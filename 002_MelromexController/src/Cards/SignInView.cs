/*
 * Collects email and password, asks OperatorState to sign in, and on success saves the email in
 * settings, refreshes the shell, then loads the account. A one-time note left on the state is
 * shown when the card is built and then cleared. Controls stay disabled while the request is
 * outstanding, and Fail re-enables them on any refusal.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Melromex.Controller.Cards {
    /// <summary>Email and password, where the whole operator tool begins.</summary>
    public partial class SignInView : UserControl {
        readonly MainWindow _shell;
        readonly Func<string> _password;

        /// <summary>Wires the form, carrying any notice left over from the screen that signed out.</summary>
        public SignInView(MainWindow shell, string title, string hint) {
            InitializeComponent();
            _shell = shell;
            var state = shell.State;

            Heading.Text = title;
            Hint.Text = hint;
            // Prefills the email saved after the last successful sign-in.
            Email.Text = state.Settings.Email;

            _password = CardKit.WireReveal(Password, PasswordShown, Eye);
            CardKit.OnEnter(Email, SignIn);
            CardKit.OnEnter(Password, SignIn);
            CardKit.OnEnter(PasswordShown, SignIn);

            var note = state.SignInNote;
            if (note is not null) {
                CardKit.Status(Status, note, "LiveDotBrush");
                // Cleared so the next sign-in card built does not show the same note again.
                state.SignInNote = null;
            }

            // Focus goes to the field that still needs input: email when empty, otherwise
            // password.
            Loaded += (_, _) => { if (Email.Text.Length == 0) Email.Focus(); else Password.Focus(); };
        }

        void Fail(string message) {
            CardKit.Status(Status, message, "ErrorDotBrush");
            CardKit.SetEnabled(true, SignIn, Email, Password, PasswordShown, Eye);
        }

        async void SignIn_Click(object sender, RoutedEventArgs e) {
            var state = _shell.State;
            // Only the email is trimmed; the password is sent exactly as typed.
            var email = Email.Text.Trim();
            var password = _password();

            if (email.Length == 0 || password.Length == 0) {
                Fail("Enter your email and password.");
                return;
            }

            CardKit.SetEnabled(false, SignIn, Email, Password, PasswordShown, Eye);
            CardKit.Status(Status, "Signing in…", "SubtleBrush");

            // A null result means success; any other string is the reason shown to the user.
            var refusal = await state.SignInAsync(email, password);
            if (refusal is not null) {
                Fail(refusal);
                return;
            }

            // Saved only after success, so a mistyped address does not replace the stored one.
            state.Settings.Email = email;
            state.Settings.Save();
            _shell.Refresh();
            // A failure to load the account is only logged; the sign-in itself stands.
            try { await state.LoadAccountAsync(); } catch (Exception ex) { ControllerLog.Append("account-load", ex.Message); }
        }
    }
}

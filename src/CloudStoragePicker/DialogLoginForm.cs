using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CloudStorageService;

namespace CloudStoragePicker
{
    /// <summary>
    /// The login dialog's frame: its subclass lays out the fields and gathers the login data; OK
    /// signs in through the loginAction without blocking the form, and Cancel cancels it. Messages
    /// show in a label on the form.
    /// </summary>
    public abstract class DialogLoginForm : Form
    {
        private readonly Func<string[], CancellationToken, Task<string>> _loginAction;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private readonly TableLayoutPanel _fields;
        private readonly Label _message;
        private readonly Button _ok;

        protected DialogLoginForm(Func<string[], CancellationToken, Task<string>> loginAction)
        {
            _loginAction = loginAction;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            _fields = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
            _message = new Label { Name = "message", AutoSize = true, ForeColor = Color.Red, MaximumSize = new Size(420, 0) };
            _ok = new Button { Name = "ok", Text = "OK" };
            _ok.Click += (sender, e) => SignIn();
            var cancel = new Button { Name = "cancel", Text = "Cancel", DialogResult = DialogResult.Cancel };
            AcceptButton = _ok;
            CancelButton = cancel;

            var buttons = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right };
            buttons.Controls.AddRange(new Control[] { _ok, cancel });
            var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(8) };
            layout.Controls.AddRange(new Control[] { _fields, _message, buttons });
            Controls.Add(layout);
        }

        /// <summary>
        /// The token the dialog signed in with.
        /// </summary>
        public string Token { get; private set; }

        /// <summary>
        /// The login data from the fields, or null after ShowMessage has said what is missing.
        /// </summary>
        protected abstract string[] GetLoginData();

        /// <summary>
        /// Shown when the server refuses the key pair: an unknown key or a wrong secret.
        /// </summary>
        protected abstract string InvalidKeyMessage { get; }

        protected void ShowMessage(string message)
        {
            _message.Text = message;
        }

        /// <summary>
        /// Adds a row with a caption and its control; the caption goes with the control in
        /// ShowField.
        /// </summary>
        protected T AddField<T>(string caption, T control) where T : Control
        {
            var label = new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left };
            control.Tag = label;
            control.Width = 260;
            _fields.Controls.Add(label);
            _fields.Controls.Add(control);
            return control;
        }

        protected static void ShowField(Control control, bool visible)
        {
            control.Visible = visible;
            ((Control)control.Tag).Visible = visible;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _cancellation.Cancel();
            base.OnFormClosed(e);
        }

        private void SignIn()
        {
            ShowMessage(string.Empty);
            var loginData = GetLoginData();
            if (loginData == null)
                return;

            _ok.Enabled = false;
            var onSignedIn = SynchronizationContextDispatcher.CreateAction<Task<string>>(OnSignedIn);
            Task<string>.Factory.StartNewTCS(tcs => _loginAction(loginData, _cancellation.Token).ContinueWithTCS(tcs, token => tcs.TrySetResult(token)))
                .ContinueWith(onSignedIn, TaskScheduler.Default);
        }

        private void OnSignedIn(Task<string> task)
        {
            if (_cancellation.IsCancellationRequested || task.IsCanceled)
                return;
            _ok.Enabled = true;
            if (task.IsFaulted)
            {
                var exception = task.Exception.InnerException;
                ShowMessage(exception is UnauthorizedAccessException ? InvalidKeyMessage : exception.Message);
                return;
            }
            Token = task.Result;
            DialogResult = DialogResult.OK;
        }
    }
}

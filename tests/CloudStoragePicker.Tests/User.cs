using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CloudStoragePicker.Tests
{
    /// <summary>
    /// The host's UI thread and the user at the screen, under the stand-in's Xvfb display: a test
    /// runs on a thread with a WinForms synchronization context that pumps messages while it
    /// waits, and fills in and clicks the login dialogs that open there.
    /// </summary>
    static class User
    {
        const int TimeoutMilliseconds = 30000;

        // One UI thread for every test: Mono posts to a WinForms synchronization context through
        // a control of the first thread that made one.
        static readonly Lazy<SynchronizationContext> UiThread = new Lazy<SynchronizationContext>(StartUiThread);

        static SynchronizationContext StartUiThread()
        {
            SynchronizationContext context = null;
            using (var started = new ManualResetEventSlim())
            {
                var thread = new Thread(() =>
                {
                    context = new WindowsFormsSynchronizationContext();
                    SynchronizationContext.SetSynchronizationContext(context);
                    started.Set();
                    Application.Run();
                }) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                started.Wait();
            }
            return context;
        }

        public static void OnUiThread(Func<Task> test)
        {
            var finished = new TaskCompletionSource<bool>();
            UiThread.Value.Post(state =>
            {
                // A dialog that nobody answers would block the test: it is cancelled in the end.
                Exception timeout = null;
                var watchdog = new System.Windows.Forms.Timer { Interval = TimeoutMilliseconds };
                watchdog.Tick += (sender, e) =>
                {
                    watchdog.Stop();
                    timeout = new TimeoutException("A login dialog was left open.");
                    foreach (var form in Application.OpenForms.OfType<DialogLoginForm>().ToArray())
                        form.Close();
                };
                watchdog.Start();
                Task task;
                try
                {
                    task = test();
                }
                catch (Exception e)
                {
                    task = Task.FromException(e);
                }
                task.ContinueWith(ended =>
                {
                    watchdog.Dispose();
                    if (timeout != null || ended.IsFaulted)
                        finished.SetException(timeout ?? ended.Exception.InnerException);
                    else if (ended.IsCanceled)
                        finished.SetCanceled();
                    else
                        finished.SetResult(true);
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }, null);
            finished.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// The login dialog, once it is open.
        /// </summary>
        public static async Task<DialogLoginForm> Dialog()
        {
            DialogLoginForm form;
            while ((form = Application.OpenForms.OfType<DialogLoginForm>().FirstOrDefault(open => open.Visible)) == null)
                await Task.Delay(20);
            return form;
        }

        /// <summary>
        /// The user's answer to the login dialog that opens next.
        /// </summary>
        public static async Task Answer(Func<DialogLoginForm, Task> answer)
        {
            await answer(await Dialog());
        }

        public static Task Answer(Action<DialogLoginForm> answer)
        {
            return Answer(dialog =>
            {
                answer(dialog);
                return Task.CompletedTask;
            });
        }

        public static T Show<T>(T form) where T : Form
        {
            form.Show();
            return form;
        }

        public static T Field<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        public static void Type(Form form, string name, string text)
        {
            Field<TextBox>(form, name).Text = text;
        }

        public static void Tick(Form form, string name, bool isChecked)
        {
            Field<CheckBox>(form, name).Checked = isChecked;
        }

        /// <summary>
        /// Chooses the first item of a drop-down list that holds the text.
        /// </summary>
        public static void Choose(Form form, string name, string text)
        {
            var list = Field<ComboBox>(form, name);
            list.SelectedIndex = list.Items.Cast<object>().Select(item => item.ToString()).ToList().FindIndex(item => item.Contains(text));
        }

        /// <summary>
        /// Clicks the button and gives the message the dialog shows at once.
        /// </summary>
        public static string Click(Form form, string button)
        {
            Field<Button>(form, button).PerformClick();
            return Field<Label>(form, "message").Text;
        }

        /// <summary>
        /// The message the dialog shows once the sign-in has answered.
        /// </summary>
        public static async Task<string> Message(Form form)
        {
            var message = Field<Label>(form, "message");
            while (message.Text.Length == 0)
                await Task.Delay(20);
            return message.Text;
        }
    }
}

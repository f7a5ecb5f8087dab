using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CloudStoragePicker;
using CloudStoragePicker.AmazonS3;
using CloudStoragePicker.AmazonS3.SwiftStack;
using CloudStorageService;
using Microsoft.Win32;

namespace ExampleHost
{
    /// <summary>
    /// Does the host application's part: registers a picker, signs in (the login dialog shows the
    /// first time, the saved token signs in after that) and prints the names in the root folder.
    /// Usage: ExampleHost [AMAZONS3|SWIFTSTACK]
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var swiftStack = args.Length > 0 && args[0].Equals("SWIFTSTACK", StringComparison.OrdinalIgnoreCase);
            var authRootKey = Registry.CurrentUser.CreateSubKey(@"Software\BackEndExampleHost");
            PickerCreator creator = swiftStack
                ? (PickerCreator)new SwiftStackPickerCreator(authRootKey, 2, 64, 0)
                : new AmazonS3PickerCreator(authRootKey, 1, 64, 0);
            var service = creator.CreatePicker().Service;

            // The host's UI thread: the login dialog may be posted to it while it waits.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                Wait(service.Login());
                var root = Wait(service.GetKnownFolder(swiftStack ? KnownFolderKey.Root : KnownFolderKey.None));
                foreach (var entry in Wait(root.List()))
                    Console.WriteLine(entry.Name);
                return 0;
            }
            catch (AggregateException e)
            {
                Console.Error.WriteLine(e.InnerException is TaskCanceledException ? "Sign-in cancelled." : e.InnerException.Message);
                return 1;
            }
        }

        private static void Wait(Task task)
        {
            while (!task.IsCompleted)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            task.Wait();
        }

        private static T Wait<T>(Task<T> task)
        {
            Wait((Task)task);
            return task.Result;
        }
    }
}

/*
 * WPF application class that refuses to start when CommonHelper.ProgramAlreadyStarted reports
 * another instance, and otherwise turns on profile-guided startup and hooks unhandled exceptions.
 * An unhandled exception is shown with its inner-exception chain, logged, and ends the process; a
 * normal exit disposes the IoC container.
 */
using System;
using System.Threading;
using System.Windows;
using ModuleTestTool.Helpers;
using log4net;

namespace Dravolix.ModuleTestTool
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        private static readonly ILog Log = LogManager.GetLogger("App");

        private const string ApplicationName = "Module Test Tool";

        public App()
        {
            if (CommonHelper.ProgramAlreadyStarted())
            {
                MessageBox.Show("Program already started. Can only run 1 instance of the program.");
                Shutdown();
            }
            else
            {
                // ProfileOptimization keeps a JIT profile named after the application in the
                // roaming AppData folder and uses it on later starts to compile methods in the
                // background.
                System.Runtime.ProfileOptimization.SetProfileRoot(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                System.Runtime.ProfileOptimization.StartProfile(ApplicationName);

                AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            }
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            var exception = unhandledExceptionEventArgs.ExceptionObject as Exception;
            ShowExceptionAndTerminate(exception);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Ioc.ServiceLocator.CleanUp();
            base.OnExit(e);
        }

        /// <summary>
        /// Never released: the first thread to report an exception holds it until Environment.Exit,
        /// so another failing thread blocks here and only one message box appears.
        /// </summary>
        private static readonly Mutex DestinedForDestructionMutex = new Mutex();

        private static void ShowExceptionAndTerminate(Exception exception)
        {
            DestinedForDestructionMutex.WaitOne();
            MessageBox.Show("Unexpected exception in application which was not handled. The application will exit. See log file for further details." + $" Summary: {ExtractExceptionInfo(exception, string.Empty, 1)}", ApplicationName, MessageBoxButton.OK, MessageBoxImage.Hand);
            Log?.Error("Unhandled exception", exception);
            // The exception's HResult becomes the exit code; 42 is used only when the exception
            // object was not an Exception.
            Environment.Exit(exception?.HResult ?? 42);
        }

        /// <summary>
        /// Recurses down InnerException, numbering from index; e.g. A wrapping B yields "\n(1)
        /// Exception:A - msgA\n(2) Exception:B - msgB".
        /// </summary>
        private static string ExtractExceptionInfo(Exception exception, string message, int index)
        {
            if(exception == null) return message;

            var tempMessage = $"{message}\n({index}) Exception:{exception.GetType().Name} - {exception.Message}";

            return ExtractExceptionInfo(exception.InnerException, tempMessage, ++index);
        }
    }
}

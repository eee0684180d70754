/*
 * Starts the Windows Forms application with the Main form after routing both UI-thread exceptions
 * and unhandled exceptions from any other thread to SendReport. SendReport builds a crash report
 * and sends it for the given exception.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using CrashReporterDotNET;

namespace BradeVan
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.ThreadException += ApplicationThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Main());
        }

        static void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            // The exception object is cast directly, so an object that is not an Exception would
            // throw here.
            SendReport((Exception)unhandledExceptionEventArgs.ExceptionObject);
        }

        static void ApplicationThreadException(object sender, ThreadExceptionEventArgs e)
        {
            SendReport(e.Exception);
        }

        public static void SendReport(
            Exception exception,
            string developerMessage = "",
            bool silent = false)
        {
            // developerMessage and silent pass straight into the report; Send then delivers it for
            // this exception.
            var report = new ReportCrash("crash-reports@mail.example")
            {
                DeveloperMessage = developerMessage,
                Silent = silent,
                DoctorDumpSettings = new DoctorDumpSettings()
                {
                    ApplicationID = new Guid("00000000-0000-0000-0000-000000000000")
                }
            };

            report.Send(exception);
        }
    }
}

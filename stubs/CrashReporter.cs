// Stand-in for the CrashReporter.NET library, which is not served here. A crash-report service
// can't be had, so Send sends nothing and writes the report to standard error.
using System;

namespace CrashReporterDotNET
{
    public class DoctorDumpSettings
    {
        public Guid ApplicationID { get; set; }
    }

    public class ReportCrash
    {
        private readonly string toEmail;

        public ReportCrash(string toEmail)
        {
            this.toEmail = toEmail;
        }

        public string DeveloperMessage { get; set; }
        public bool Silent { get; set; }
        public DoctorDumpSettings DoctorDumpSettings { get; set; }

        public void Send(Exception exception)
        {
            Console.Error.WriteLine("Crash report for " + toEmail + ": " + DeveloperMessage);
            Console.Error.WriteLine(exception);
        }
    }
}

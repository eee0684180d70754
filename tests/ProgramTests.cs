/*
 * Checks that Program.SendReport writes both the exception's message and the given text to
 * standard error, which the test captures in a StringWriter.
 */
using System;
using System.IO;
using BradeVan;
using Xunit;

namespace BradeVan.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void CrashReportCarriesTheExceptionAndMessage()
        {
            TextWriter error = Console.Error;
            StringWriter report = new StringWriter();
            Console.SetError(report);
            try
            {
                Program.SendReport(new InvalidOperationException("port thread failed"), "while reading COM5", true);
            }
            finally
            {
                // Restoring in finally means a throwing SendReport does not leave later error
                // output captured.
                Console.SetError(error);
            }
            Assert.Contains("while reading COM5", report.ToString());
            Assert.Contains("port thread failed", report.ToString());
        }
    }
}

/*
 * Checks that FileLogger.Log writes to Logs/log.txt in the folder of the add-in's assembly. The
 * GUID in the marker keeps the check from matching text that an earlier run left in the file.
 */
using System;
using System.IO;
using SmsExcelAddin.Diagnostics;
using Xunit;

namespace SmsExcelAddin.Tests
{
    public class FileLoggerTests
    {
        [Fact]
        public void LogWritesBesideTheAddIn()
        {
            string marker = "logger test " + Guid.NewGuid();
            FileLogger.Log(marker);

            string logDir = Path.GetDirectoryName(typeof(FileLogger).Assembly.Location);
            Assert.Contains(marker, File.ReadAllText(Path.Combine(logDir, "Logs", "log.txt")));
        }
    }
}

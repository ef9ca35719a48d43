/*
 * Starts the built program as a separate dotnet process from the test output folder, waits up to
 * 60 seconds for its first output line, and checks it is a number followed by an hh:mm:ss
 * duration; the process is killed either way.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Xunit;

namespace Evolution3.Tests
{
    public class ProgramTests
    {
        [Fact]
        public async Task Main_PrintsGenerationAndDurationWhenASearchSaturates()
        {
            var start = new ProcessStartInfo("dotnet", "Evolution3.dll")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
            };
            using var process = Process.Start(start);
            try
            {
                var line = await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
                Assert.Matches(@"^\d+ \d\d:\d\d:\d\d(\.\d+)?$", line);
            }
            finally
            {
                process.Kill();
            }
        }
    }
}

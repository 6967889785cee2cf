/*
 * Runs the built executable under mono with a URL and a folder, then checks the files it writes
 * and that it exits by itself, including when the server answers 404.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DraneRia.Tests
{
    public class ProgramTests
    {
        private static void RunProgram(string url, string folder)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanneNor.Downloader.exe");
            // The executable path and the folder are quoted in case they contain spaces; the URL
            // is passed unquoted.
            using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + url + " \"" + folder + "\"") { UseShellExecute = false }))
            {
                // If the process has not ended within two minutes, it is killed so it does not
                // outlive the test, and the assertion then fails.
                var ended = process.WaitForExit((int)TimeSpan.FromMinutes(2).TotalMilliseconds);
                if (!ended)
                    process.Kill();
                Assert.True(ended, "the program did not end by itself");
            }
        }

        [Fact]
        public void ProgramDownloadsTheUrlTwiceAndEndsByItselfAlsoOnA404()
        {
            using (var server = new TestServer())
            using (var folder = new TempFolder())
            {
                var content = TestServer.RandomBytes(200000);
                RunProgram(server.Add("ysd.exe", content).ToString(), folder.Path);

                // The program writes the URL twice, to "Test1.part" and "Test2.part", each holding
                // the full content.
                Assert.Equal(new[] { "Test1.part", "Test2.part" }, folder.FileNames);
                Assert.Equal(content, File.ReadAllBytes(folder["Test1.part"]));
                Assert.Equal(content, File.ReadAllBytes(folder["Test2.part"]));

                // The only check for a missing file is that the program ends within the bound.
                RunProgram(server.Url + "missing.exe", folder.Path);
            }
        }
    }
}

/*
 * Starts the built ChatFilter console program as a child process, writes two lines to its input
 * and checks each masked line it prints, then kills it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Crow.Tests
{
    /// <summary>The ChatFilter console program (Crow/src/ChatFilter/Program.cs) as a process.</summary>
    public class ChatFilterProgramTests
    {
        [Fact]
        public void ChatFilterProgram_MasksTheTwoWordsOnEachInputLine()
        {
            // The configuration follows this test's own output path, so a Release run looks for
            // the Release build.
            string config = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
            string dll = Path.Combine(Game.RepoRoot, "Crow", "bin", "ChatFilter", config, "net10.0", "ChatFilter.dll");
            // The path as message shows where a missing build was looked for.
            Assert.True(File.Exists(dll), dll);
            var start = new ProcessStartInfo("dotnet", "\"" + dll + "\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
                StandardOutputEncoding = Encoding.UTF8,
            };
            using (Process filter = Process.Start(start))
            {
                try
                {
                    filter.StandardInput.WriteLine("AAA and BB");
                    filter.StandardInput.WriteLine("aaaa xbbbx");
                    filter.StandardInput.Flush();
                    // Only this first read has a 30-second limit, which also covers the program's
                    // start-up.
                    var first = filter.StandardOutput.ReadLineAsync();
                    Assert.True(first.Wait(30000), "no output");
                    Assert.Equal("필터링 결과 : *** and **", first.Result);
                    // The longest word wins at each position and matching ignores case.
                    Assert.Equal("필터링 결과 : ***a x**bx", filter.StandardOutput.ReadLine());
                }
                finally
                {
                    // On end of input the program loops for ever: it never exits by itself.
                    filter.Kill();
                    // Waits up to ten seconds for the killed process to end before it is disposed.
                    filter.WaitForExit(10000);
                }
            }
        }
    }
}

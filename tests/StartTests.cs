/*
 * Runs the built example program in its own dotnet process and checks its console output: the load
 * banner, the pieces and cost it adds, and five timed readings in which the deck climbs from 0.60
 * m to 4.00 m with the player keeping pace. The test finds the example's dll from its own output
 * folder and builds it first if it is absent. Both the build and the run go through Run, which
 * returns stdout followed by stderr.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ScissorLift.Tests
{
    public class StartTests
    {
        // The start as a user runs it: the built example, in its own process.
        [Fact]
        public void TheExampleShowsTheLiftAddedAndItsDeckRising()
        {
            // tests/bin/<configuration>/net10.0/ -> example/bin/<configuration>/net10.0/Example.dll
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // The base directory is tests/bin/<configuration>/<framework>, so its parent's name is
            // the configuration and four parents up is the repository root.
            string configuration = dir.Parent.Name;
            string root = dir.Parent.Parent.Parent.Parent.FullName;
            string dll = Path.Combine(root, "example", "bin", configuration, dir.Name, "Example.dll");
            if (!File.Exists(dll))
            {
                // The build uses the test's own configuration, so it produces the dll at the path
                // worked out above.
                Run("build " + Path.Combine(root, "example") + " -c " + configuration, root);
            }
            string output = Run("\"" + dll + "\"", root);

            Assert.Contains("ScissorLift 1.3.3 loaded. Lifts go up to 8.0 m at 1 m/s, burning Coal", output);
            Assert.Contains("Scissor lift added (FineWood:10,Wood:10,Iron:6; built from wood_floor; its part list is left out of Jotunn's prefab check)", output);
            Assert.Contains("Oil added (Resin:3 at the workbench)", output);
            Assert.Contains("Scissor lift cost: FineWood 10, Wood 10, Iron 6, sylero_Oil 2", output);
            Assert.Contains("AzuCraftyBoxes isn't installed", output);
            Assert.Contains("Deck at 0.60 m; pressing E", output);
            float last = 0.6f;
            // The player on the deck rises with it.
            MatchCollection heights = Regex.Matches(output, @"After \d s the deck is at (\d+\.\d\d) m, the player at (\d+\.\d\d) m");
            // The deck starts at 0.60 m, and each reading must be no lower than the one before and
            // at most 4 m. The last must be exactly 4 m.
            Assert.Equal(5, heights.Count);
            foreach (Match m in heights)
            {
                float h = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                Assert.True(h >= last && h <= 4f, "deck at " + h + " after " + last);
                // The player's height must match the deck's to two decimals.
                Assert.Equal(m.Groups[1].Value, m.Groups[2].Value);
                last = h;
            }
            Assert.Equal(4f, last);
            Assert.DoesNotContain("[Warning", output);
            Assert.DoesNotContain("[Error", output);
        }

        private static string Run(string arguments, string folder)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", arguments)
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            using (Process p = Process.Start(info))
            {
                // Stderr is read in the background while stdout is read here, so a full stderr
                // pipe can't stall the child.
                System.Threading.Tasks.Task<string> error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                // Two minutes.
                Assert.True(p.WaitForExit(120000), "dotnet " + arguments + " didn't finish");
                Assert.True(p.ExitCode == 0, "dotnet " + arguments + " failed: " + output + error.Result);
                return output + error.Result;
            }
        }
    }
}

/*
 * Tests the scanner end to end by running it under script, which gives it a pseudo-terminal. Scan
 * reads its output until the closing prompt, presses q, collects the rest, and splits the live
 * screen from the report at the report heading. Each test then checks text in those parts and the
 * exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace BB_mSearch.Tests
{
    public class ScanTests
    {
        // Runs the scanner in a pseudo-terminal through stubs/lan.sh, the device stand-in announcing
        // the given instances, and presses a key at the final prompt.
        static (int ExitCode, string Frame, string Report) Scan(params string[] instances)
        {
            var lan = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/lan.sh");
            var command = "bash " + lan + string.Concat(instances.Select(i => $" '{i}'"));
            // The script flags: -q silences its banner, -e passes on the child's exit code, -c
            // runs the command, and /dev/null discards the typescript.
            var start = new ProcessStartInfo("script", new[] { "-qec", command, "/dev/null" })
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.Environment["TERM"] = "xterm";
            using var process = Process.Start(start);
            var output = new StringBuilder();
            int c;
            // The suffix is checked before each read, so reading stops right at the prompt; a read
            // of -1 ends the loop if output stops first.
            while (!output.ToString().EndsWith("quitter...") && (c = process.StandardOutput.Read()) >= 0)
            {
                output.Append((char)c);
            }
            process.StandardInput.Write('q');
            process.StandardInput.Flush();
            output.Append(process.StandardOutput.ReadToEnd());
            process.WaitForExit();
            // If the heading is missing, both parts hold the whole output.
            var parts = output.ToString().Split("BILAN DU SCAN");
            return (process.ExitCode, parts[0], parts.Last());
        }

        [Fact]
        public void ScanShowsFoundAddressesThenReportsMarkedInstances()
        {
            var (exitCode, frame, report) = Scan(
                "AquaMindDev-Pompe,_http._tcp,8080,device=Pompe,role=maitre,version=1.2=beta",
                "AquaMindDev-Capteur,_osc._udp,9000,device=Capteur,fd00::5",
                "Imprimante,_ssh._tcp,631,device=Imprimante");

            Assert.Contains("\u001b[6;1H Temps écoulé", frame);
            Assert.Contains(" -> (10.77.0.2)", frame);
            Assert.Contains("ADRESSE  : 10.77.0.2:8080\r\n  Device   : Pompe\r\n  INFOS    : Role=maitre, Ver=1.2=beta", report);
            Assert.Contains("ADRESSE  : Recherche IP...:9000\r\n  Device   : Capteur\r\n  INFOS    : Role=N/A, Ver=N/A", report);
            Assert.DoesNotContain("Imprimante", report);
            // The total counts all three instances, including the one absent from the detailed
            // report.
            Assert.Contains("Total : 3 appareil(s).", report);
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void ScanWithNoDeviceSaysNoneWasFound()
        {
            var (exitCode, _, report) = Scan();

            Assert.Contains("Aucun appareil n'a été trouvé.", report);
            Assert.Equal(0, exitCode);
        }
    }
}

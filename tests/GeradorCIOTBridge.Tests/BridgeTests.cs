/*
 * Runs the built bridge executable as a child process under mono and checks its exit code,
 * standard output and standard error. Run launches it from any folder, and Layout builds a
 * temporary folder holding the exe and the library in a single environment sub-folder, so a test
 * can control which library the bridge finds. The assertions pin down the exit codes: 0 on
 * success, 1 for bad arguments, 2 when the environment's library is missing, 3 when it is not an
 * assembly, and 4 when the library throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GeradorCIOTBridge.Tests
{
    // Runs the built GeradorCIOTBridge.exe under mono as its callers do.
    public class BridgeTests
    {
        // tests/GeradorCIOTBridge.Tests/bin/<Configuration>/net10.0/ -> src/bin/<Configuration>/net48/
        static readonly string BuiltDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "../../../../../src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48"));

        static (int Code, string Out, string Err) Run(string dir, params string[] args)
        {
            var psi = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(dir, "GeradorCIOTBridge.exe"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Standard error is read asynchronously while standard output is read to the end, so
            // neither pipe can fill up and block the child. WaitForExit comes after both reads.
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output, err.Result);
        }

        // A copy of the exe in a temporary folder, with the library only in the given sub-folder.
        static string Layout(string subFolder, byte[]? library = null)
        {
            // Each call creates a new temporary folder.
            string dir = Directory.CreateTempSubdirectory("bridge").FullName;
            File.Copy(Path.Combine(BuiltDir, "GeradorCIOTBridge.exe"), Path.Combine(dir, "GeradorCIOTBridge.exe"));
            Directory.CreateDirectory(Path.Combine(dir, subFolder));
            // With no library given, the DLL is copied from the same sub-folder of BuiltDir, so
            // that sub-folder must exist in the build output.
            File.WriteAllBytes(Path.Combine(dir, subFolder, "GeradorCIOTShared.dll"),
                library ?? File.ReadAllBytes(Path.Combine(BuiltDir, subFolder, "GeradorCIOTShared.dll")));
            return dir;
        }

        [Fact]
        public void DiagPrintsBuildProtocolsAndStore()
        {
            var r = Run(BuiltDir, "diag");
            Assert.Equal(0, r.Code);
            Assert.Contains("Build: ", r.Out);
            Assert.Matches("(?m)^SecurityProtocol: .*Tls12", r.Out);
            Assert.Matches("(?m)^Certificados no store pessoal: \\d+", r.Out);
        }

        [Fact]
        public void HmlWritesTwelveDigitsAlone()
        {
            var r = Run(BuiltDir, "HML", "12345678000195");
            Assert.Equal(0, r.Code);
            // The \z anchor rejects even a trailing newline, so the output must be exactly twelve
            // digits.
            Assert.Matches("^[0-9]{12}\\z", r.Out);
            Assert.Equal("", r.Err);
        }

        [Fact]
        public void EnvironmentPicksItsFolder()
        {
            string dir = Layout("prod");
            // The padded, lowercase " prod " still selects the prod folder. HML looks for hml,
            // which Layout left out, so it exits 2 and names the missing path.
            var prod = Run(dir, " prod ", "52998224725");
            Assert.Equal(0, prod.Code);
            Assert.Matches("^[0-9]{12}\\z", prod.Out);
            var hml = Run(dir, "HML", "52998224725");
            Assert.Equal(2, hml.Code);
            Assert.Contains(Path.Combine(dir, "hml", "GeradorCIOTShared.dll"), hml.Err);
        }

        [Fact]
        public void BadArgumentsExitOne()
        {
            // The cases are no arguments, an unknown environment, and a 13-digit document; the 11-
            // and 14-digit documents in the other tests succeed.
            foreach (var args in new[] { new string[0], new[] { "XYZ", "12345678000195" }, new[] { "HML", "1234567800019" } })
            {
                var r = Run(BuiltDir, args);
                Assert.Equal(1, r.Code);
                Assert.Equal("", r.Out);
                Assert.NotEqual("", r.Err);
            }
        }

        [Fact]
        public void LibraryThatIsNotAnAssemblyExitsThree()
        {
            var r = Run(Layout("hml", new byte[] { 1, 2, 3 }), "HML", "12345678000195");
            Assert.Equal(3, r.Code);
            Assert.Equal("", r.Out);
        }

        [Fact]
        public void LibraryExceptionIsPrintedAndExitsFour()
        {
            // The trailing X gets past the bridge's own checks, the library throws
            // ArgumentException on the non-digit, and the bridge prints it.
            var r = Run(BuiltDir, "HML", "1234567890X");
            Assert.Equal(4, r.Code);
            Assert.Contains("GerarCIOT lancou excecao:", r.Err);
            Assert.Contains("System.ArgumentException", r.Err);
        }
    }
}

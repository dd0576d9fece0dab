/*
 * Runs the built program as a separate mono process and checks its exit code, its console output
 * and the files it leaves behind. Each test first builds a fake server in its own folder, either
 * by writing registry values with SetValue and SetVersion or by copying the sample with
 * CopyServer. Run then points Mono's registry and ExchangeInstallPath at that folder, so the stubs
 * read and write there. Agents and LibraryRegistered inspect the result afterwards, and Dispose
 * deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace ObvoVik.Exchange.TransportAgentManager.Tests
{
    /// <summary>
    /// Each test starts the built program under mono in a temp folder of its own, against a
    /// registry that it writes there in Mono's file format or a copy of the sample server.
    /// </summary>
    public class UninstallerTests : IDisposable
    {
        /// <summary>
        /// These keys are written by the tests. A detection test passes only when the program finds
        /// a version under the key that matches the expected output.
        /// </summary>
        private const string KeyTransportService = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\MSExchangeTransport";
        private const string KeySetup2003 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Exchange\Setup";
        private const string KeySetup2007 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Exchange\v8.0\Setup";
        private const string KeySetup2010 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\ExchangeServer\v14\Setup";
        private const string KeySetup2013To2019 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\ExchangeServer\v15\Setup";
        /// <summary>
        /// This agent is in the sample agents.config, and every uninstall test expects it to be
        /// left in place.
        /// </summary>
        private const string TransportRuleAgent = @"Transport Rule Agent";
        private const string RoutingAgent = @"ObvoVik for Exchange Servers Routing Agent";
        private const string SmtpAgent = @"ObvoVik for Exchange Servers SMTP Agent";

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh folder. That
        /// folder serves as the working folder, the ExchangeInstallPath and the root of the Mono
        /// registry.
        /// </summary>
        private readonly string _server = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(_server, true);
        }

        private static string Metadata(string key)
        {
            // Single throws if the assembly has no metadata entry with this key, or more than one.
            // Both Stubs and Program must therefore be set exactly once.
            return typeof(UninstallerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;
        }

        private string AgentsConfig
        {
            get { return Path.Combine(_server, @"TransportRoles", @"Shared", @"agents.config"); }
        }

        private bool LibraryRegistered
        {
            // The library counts as registered while the Mono registry folder for this class ID
            // exists under ClassesRoot.
            get { return Directory.Exists(Path.Combine(_server, @"registry", @"ClassesRoot", @"clsid", @"{07d6f8e1-397b-4045-934d-8998a4b8cf01}")); }
        }

        private string[] Agents()
        {
            // Names are returned in file order. The assertions compare the whole array, so they
            // check both which agents remain and in what order.
            return XDocument.Load(AgentsConfig).Descendants(@"agent").Select(a => (string)a.Attribute(@"name")).ToArray();
        }

        /// <summary>
        /// The sample Exchange 2016 server in stubs/, with the program's working folder holding
        /// the \regsvr32.exe that Mono looks for (see the README).
        /// </summary>
        private void CopyServer()
        {
            var sample = Path.Combine(Metadata(@"Stubs"), @"exchange2016");
            foreach (var file in Directory.GetFiles(sample, @"*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(_server, Path.GetRelativePath(sample, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // On Unix the backslash is an ordinary character, so Path.Combine does not treat the
            // name as rooted. The link lands in the working folder under a name that starts with a
            // backslash.
            File.CreateSymbolicLink(Path.Combine(_server, @"\regsvr32.exe"), Path.Combine(Metadata(@"Stubs"), @"regsvr32.exe"));
        }

        /// <summary>
        /// Mono keeps a key as a folder named in lower case, with its values in values.xml.
        /// </summary>
        private void SetValue(string key, string name, object value)
        {
            // For example, KeySetup2010 becomes
            // registry/LocalMachine/software/microsoft/exchangeserver/v14/setup. Every key passed
            // in must begin with the HKEY_LOCAL_MACHINE prefix, because only that prefix is cut
            // off.
            var folder = Path.Combine(_server, @"registry", @"LocalMachine", key.Substring(@"HKEY_LOCAL_MACHINE\".Length).ToLowerInvariant().Replace('\\', '/'));
            var file = Path.Combine(folder, @"values.xml");
            Directory.CreateDirectory(folder);
            var values = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement(@"values"));
            // Any value with the same name is removed first, so a second call overwrites it rather
            // than adding a duplicate. DetectionRules depends on this when it rewrites
            // MsiProductMinor.
            values.Root.Elements().Where(v => (string)v.Attribute(@"name") == name).Remove();
            // An int is written with type int and anything else with type string. The value
            // becomes the element's text.
            values.Root.Add(new XElement(@"value", new XAttribute(@"name", name), new XAttribute(@"type", value is int ? @"int" : @"string"), value));
            values.Save(file);
        }

        private void SetVersion(string key, int major, int minor)
        {
            SetValue(key, @"MsiProductMajor", major);
            SetValue(key, @"MsiProductMinor", minor);
            // The build numbers are fixed, so every expected version string ends in .2507.6. For
            // example, SetVersion(key, 15, 1) should be reported as 15.1.2507.6.
            SetValue(key, @"MsiBuildMajor", 2507);
            SetValue(key, @"MsiBuildMinor", 6);
        }

        private (int ExitCode, string Output) Run(params string[] args)
        {
            // Only standard output is captured. Standard error is not redirected, so it never
            // appears in Output.
            var start = new ProcessStartInfo(@"mono") { RedirectStandardOutput = true, WorkingDirectory = _server };
            start.ArgumentList.Add(Metadata(@"Program"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            // This makes Mono's Registry class read and write the folders that SetValue and
            // CopyServer create, which is where the stubs look up snap-ins, services and Exchange
            // keys.
            start.Environment[@"MONO_REGISTRY_PATH"] = Path.Combine(_server, @"registry");
            // The PowerShell stub builds the agents.config path from this variable, so
            // Get-TransportAgent and Uninstall-TransportAgent act on the copy in this folder.
            start.Environment[@"ExchangeInstallPath"] = _server;
            using var process = Process.Start(start);
            // Output is read to the end before WaitForExit. Otherwise a child that fills the pipe
            // would block and the wait would never return.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        [Fact]
        public void ArgumentsAreCheckedBeforeTheRegistryAndMatchedByCase()
        {
            // With an empty registry, both no arguments and two arguments give exit code 1 without
            // the detection line, so the argument count is checked before the registry is read.
            var none = Run();
            Assert.Equal(1, none.ExitCode);
            Assert.DoesNotContain(@"Installed transport role", none.Output);

            var two = Run(@"UninstallRouting", @"UninstallSMTP");
            Assert.Equal(1, two.ExitCode);
            Assert.DoesNotContain(@"Installed transport role", two.Output);

            // A valid 2016 server is set up here, so the wrongly cased argument is rejected by the
            // argument check rather than by detection.
            SetValue(KeyTransportService, @"ImagePath", @"C:\Exchange\Bin\MSExchangeTransport.exe");
            SetVersion(KeySetup2013To2019, 15, 1);
            var wrongCase = Run(@"uninstall");
            Assert.Equal(1, wrongCase.ExitCode);
            Assert.Contains(@"Parameter error", wrongCase.Output);
        }

        /// <summary>
        /// Each step adds the keys of a newer release, which is probed before the older ones.
        /// </summary>
        [Fact]
        public void DetectionRules()
        {
            // If the transport service key is missing, the program reports Exchange as not
            // installed and still exits with 0.
            var notInstalled = Run(@"Uninstall");
            Assert.Equal(0, notInstalled.ExitCode);
            Assert.Contains(@"MS Exchange is not installed", notInstalled.Output);

            // Once the service key exists but no setup key does, detection fails with exit code 1.
            SetValue(KeyTransportService, @"ImagePath", @"C:\Exchange\Bin\MSExchangeTransport.exe");
            var noVersion = Run(@"Uninstall");
            Assert.Equal(1, noVersion.ExitCode);
            Assert.Contains(@"Cannot determine MS Exchange version", noVersion.Output);

            // The Exchange 2003 values are detected, but the program refuses that version as
            // incompatible and still exits with 0.
            SetValue(KeySetup2003, @"ExchangeServerAdmin Version", 65);
            SetValue(KeySetup2003, @"CurrentBuild", 0x00020EB8);
            var v2003 = Run(@"Uninstall");
            Assert.Equal(0, v2003.ExitCode);
            Assert.Contains(@"version detected = v2003 (6.5.3768.2)", v2003.Output);
            Assert.Contains(@"Incompatible version", v2003.Output);

            // The older keys stay in place at each step, so only the newest release must be
            // reported.
            SetVersion(KeySetup2007, 8, 3);
            Assert.Contains(@"version detected = v2007 (8.3.2507.6)", Run(@"Uninstall").Output);
            SetVersion(KeySetup2010, 14, 3);
            Assert.Contains(@"version detected = v2010 (14.3.2507.6)", Run(@"Uninstall").Output);
            // All three of these releases share the v15 key and differ only in MsiProductMinor: 0,
            // 1 and 2.
            SetVersion(KeySetup2013To2019, 15, 0);
            Assert.Contains(@"version detected = v2013 (15.0.2507.6)", Run(@"Uninstall").Output);
            SetVersion(KeySetup2013To2019, 15, 1);
            Assert.Contains(@"version detected = v2016 (15.1.2507.6)", Run(@"Uninstall").Output);
            SetVersion(KeySetup2013To2019, 15, 2);
            Assert.Contains(@"version detected = v2019 (15.2.2507.6)", Run(@"Uninstall").Output);
        }

        [Fact]
        public void UninstallRemovesBothAgentsAndTheLibrary()
        {
            CopyServer();
            var run = Run(@"Uninstall");
            Assert.Equal(0, run.ExitCode);
            // Both of the program's agents are removed from agents.config, while the built-in rule
            // agent stays.
            Assert.Equal(new[] { TransportRuleAgent }, Agents());
            Assert.False(LibraryRegistered);
            // The transport service is stopped and started again around the change.
            Assert.Contains(@"Sending stop to MSExchangeTransport", run.Output);
            Assert.Contains(@"Sending start to MSExchangeTransport", run.Output);
        }

        [Fact]
        public void UninstallRoutingKeepsTheLibraryForAnEnabledSmtpAgent()
        {
            CopyServer();
            Assert.Equal(0, Run(@"UninstallRouting").ExitCode);
            // The library stays registered because the SMTP agent still needs it.
            Assert.Equal(new[] { TransportRuleAgent, SmtpAgent }, Agents());
            Assert.True(LibraryRegistered);
        }

        [Fact]
        public void UninstallSmtpKeepsTheLibraryForAnEnabledRoutingAgentAndNeeds2013()
        {
            CopyServer();
            // Deleting the v15 tree removes every 2013-to-2019 setup key from the copied sample.
            // With the 2010 key added next, the server is detected as 2010.
            Directory.Delete(Path.Combine(_server, @"registry", @"LocalMachine", @"software", @"microsoft", @"exchangeserver", @"v15"), true);
            SetVersion(KeySetup2010, 14, 3);
            var v2010 = Run(@"UninstallSMTP");
            Assert.Equal(1, v2010.ExitCode);
            Assert.Contains(@"Incompatible command", v2010.Output);
            // The command is refused on 2010, and the agent list and the library are left
            // untouched.
            Assert.Equal(new[] { TransportRuleAgent, RoutingAgent, SmtpAgent }, Agents());
            Assert.True(LibraryRegistered);

            // Once the v15 key is restored as 2016, the same command succeeds and removes only the
            // SMTP agent.
            SetVersion(KeySetup2013To2019, 15, 1);
            Assert.Equal(0, Run(@"UninstallSMTP").ExitCode);
            Assert.Equal(new[] { TransportRuleAgent, RoutingAgent }, Agents());
            Assert.True(LibraryRegistered);
        }

        [Fact]
        public void DisabledAgentCountsAsNotInstalled()
        {
            CopyServer();
            var agentsConfig = XDocument.Load(AgentsConfig);
            // The routing agent is disabled in the copy, so the program should treat it as not
            // installed.
            agentsConfig.Descendants(@"agent").Single(a => (string)a.Attribute(@"name") == RoutingAgent).SetAttributeValue(@"enabled", @"false");
            agentsConfig.Save(AgentsConfig);
            var run = Run(@"UninstallRouting");
            Assert.Equal(0, run.ExitCode);
            // Nothing is removed and no stop is sent, so the service is not restarted when there
            // is nothing to uninstall.
            Assert.Equal(new[] { TransportRuleAgent, RoutingAgent, SmtpAgent }, Agents());
            Assert.DoesNotContain(@"Sending stop", run.Output);
        }
    }
}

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
    /// Each test starts the built program under mono against a registry of its own, which it
    /// writes in Mono's file format into a temp folder.
    /// </summary>
    public class UninstallerTests : IDisposable
    {
        private const string KeyTransportService = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\MSExchangeTransport";
        private const string KeySetup2003 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Exchange\Setup";
        private const string KeySetup2007 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Exchange\v8.0\Setup";
        private const string KeySetup2010 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\ExchangeServer\v14\Setup";
        private const string KeySetup2013To2019 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\ExchangeServer\v15\Setup";

        private readonly string _server = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(_server, true);
        }

        /// <summary>
        /// Mono keeps a key as a folder named in lower case, with its values in values.xml.
        /// </summary>
        private void SetValue(string key, string name, object value)
        {
            var hive = key.StartsWith(@"HKEY_CLASSES_ROOT\") ? @"ClassesRoot" : @"LocalMachine";
            var folder = Path.Combine(_server, @"registry", hive, key.Substring(key.IndexOf('\\') + 1).ToLowerInvariant().Replace('\\', '/'));
            var file = Path.Combine(folder, @"values.xml");
            Directory.CreateDirectory(folder);
            var values = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement(@"values"));
            values.Root.Elements().Where(v => (string)v.Attribute(@"name") == name).Remove();
            values.Root.Add(new XElement(@"value", new XAttribute(@"name", name), new XAttribute(@"type", value is int ? @"int" : @"string"), value));
            values.Save(file);
        }

        private void SetVersion(string key, int major, int minor)
        {
            SetValue(key, @"MsiProductMajor", major);
            SetValue(key, @"MsiProductMinor", minor);
            SetValue(key, @"MsiBuildMajor", 2507);
            SetValue(key, @"MsiBuildMinor", 6);
        }

        private (int ExitCode, string Output) Run(params string[] args)
        {
            var program = typeof(UninstallerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == @"Program").Value;
            var start = new ProcessStartInfo(@"mono") { RedirectStandardOutput = true, WorkingDirectory = _server };
            start.ArgumentList.Add(program);
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment[@"MONO_REGISTRY_PATH"] = Path.Combine(_server, @"registry");
            using var process = Process.Start(start);
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        [Fact]
        public void ArgumentsAreCheckedBeforeTheRegistryAndMatchedByCase()
        {
            var none = Run();
            Assert.Equal(1, none.ExitCode);
            Assert.DoesNotContain(@"Installed transport role", none.Output);

            var two = Run(@"UninstallRouting", @"UninstallSMTP");
            Assert.Equal(1, two.ExitCode);
            Assert.DoesNotContain(@"Installed transport role", two.Output);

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
            var notInstalled = Run(@"Uninstall");
            Assert.Equal(0, notInstalled.ExitCode);
            Assert.Contains(@"MS Exchange is not installed", notInstalled.Output);

            SetValue(KeyTransportService, @"ImagePath", @"C:\Exchange\Bin\MSExchangeTransport.exe");
            var noVersion = Run(@"Uninstall");
            Assert.Equal(1, noVersion.ExitCode);
            Assert.Contains(@"Cannot determine MS Exchange version", noVersion.Output);

            SetValue(KeySetup2003, @"ExchangeServerAdmin Version", 65);
            SetValue(KeySetup2003, @"CurrentBuild", 0x00020EB8);
            var v2003 = Run(@"Uninstall");
            Assert.Equal(0, v2003.ExitCode);
            Assert.Contains(@"version detected = v2003 (6.5.3768.2)", v2003.Output);
            Assert.Contains(@"Incompatible version", v2003.Output);

            SetVersion(KeySetup2007, 8, 3);
            Assert.Contains(@"version detected = v2007 (8.3.2507.6)", Run(@"Uninstall").Output);
            SetVersion(KeySetup2010, 14, 3);
            Assert.Contains(@"version detected = v2010 (14.3.2507.6)", Run(@"Uninstall").Output);
            SetVersion(KeySetup2013To2019, 15, 0);
            Assert.Contains(@"version detected = v2013 (15.0.2507.6)", Run(@"Uninstall").Output);
            SetVersion(KeySetup2013To2019, 15, 1);
            Assert.Contains(@"version detected = v2016 (15.1.2507.6)", Run(@"Uninstall").Output);
            SetVersion(KeySetup2013To2019, 15, 2);
            Assert.Contains(@"version detected = v2019 (15.2.2507.6)", Run(@"Uninstall").Output);
        }
    }
}

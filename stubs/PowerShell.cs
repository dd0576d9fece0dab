// Stand-in for Windows PowerShell's hosting API (System.Management.Automation) with Exchange's
// management snap-in, used when the program is built off Windows. Only the members the program
// calls. A snap-in can be added when the registry lists it under
// HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\PowerShell\1\PowerShellSnapIns; once an Exchange snap-in is
// added, the runspace knows Get-TransportAgent and Uninstall-TransportAgent, which read and write
// the agent list in TransportRoles\Shared\agents.config under the folder in ExchangeInstallPath.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;

namespace System.Management.Automation
{
    public enum PSMemberTypes
    {
        Property = 4
    }

    public class PSPropertyInfo
    {
        internal PSPropertyInfo(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }

        public string TypeNameOfValue
        {
            get { return Value.GetType().FullName; }
        }

        public PSMemberTypes MemberType
        {
            get { return PSMemberTypes.Property; }
        }
    }

    public class PSObject
    {
        internal PSObject(params PSPropertyInfo[] properties)
        {
            Properties = properties;
        }

        public IEnumerable<PSPropertyInfo> Properties { get; private set; }
    }

    public class PSSnapInException : Exception
    {
    }
}

namespace System.Management.Automation.Runspaces
{
    public class RunspaceConfiguration
    {
        private const string KeySnapIns = @"SOFTWARE\Microsoft\PowerShell\1\PowerShellSnapIns\";
        private static readonly string[] ExchangeSnapIns =
        {
            @"Microsoft.Exchange.Management.PowerShell.E2010",
            @"Microsoft.Exchange.Management.PowerShell.Admin"
        };

        internal bool HasExchangeCmdlets { get; private set; }

        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }

        public void AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            using (var key = Registry.LocalMachine.OpenSubKey(KeySnapIns + name))
            {
                if (key == null)
                {
                    throw new ArgumentException(@"The Windows PowerShell snap-in '" + name + @"' is not installed on this computer.");
                }
            }

            HasExchangeCmdlets |= ExchangeSnapIns.Contains(name);
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(RunspaceConfiguration configuration)
        {
            return new Runspace(configuration);
        }
    }

    public class Runspace
    {
        private readonly RunspaceConfiguration _configuration;

        internal Runspace(RunspaceConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// This Open does nothing and a pipeline runs whether or not it is called, unlike
        /// PowerShell, which throws when a pipeline is invoked on a runspace that has not been
        /// opened.
        /// </summary>
        public void Open()
        {
        }

        public void Close()
        {
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(_configuration.HasExchangeCmdlets);
        }
    }

    public class Command
    {
        /// <summary>
        /// isScript is ignored and the whole text is matched against two fixed patterns, unlike
        /// PowerShell, which parses the text as a script when isScript is true.
        /// </summary>
        public Command(string command, bool isScript)
        {
            CommandText = command;
        }

        internal string CommandText { get; private set; }
    }

    public class PipelineReader<T>
    {
        internal readonly Queue<T> Items = new Queue<T>();

        public int Count
        {
            get { return Items.Count; }
        }

        public T Read()
        {
            return Items.Dequeue();
        }
    }

    public class Pipeline : IDisposable
    {
        private static readonly Regex GetTransportAgent = new Regex(@"^Get-TransportAgent -Identity ""([^""]*)""$");
        private static readonly Regex UninstallTransportAgent = new Regex(@"^Uninstall-TransportAgent -Identity ""([^""]*)"" -confirm:\$false$");

        private readonly bool _exchangeCmdlets;

        internal Pipeline(bool exchangeCmdlets)
        {
            _exchangeCmdlets = exchangeCmdlets;
            Commands = new Collection<Command>();
            Error = new PipelineReader<object>();
            Output = new PipelineReader<PSObject>();
        }

        public Collection<Command> Commands { get; private set; }

        public PipelineReader<object> Error { get; private set; }

        /// <summary>
        /// Invoke hands every output object to its caller, so nothing is left here to read.
        /// </summary>
        public PipelineReader<PSObject> Output { get; private set; }

        /// <summary>
        /// The input is not used by either cmdlet. An unknown agent is a non-terminating error: it
        /// goes to Error and the cmdlet returns nothing.
        /// </summary>
        public Collection<PSObject> Invoke(IEnumerable input)
        {
            var results = new Collection<PSObject>();
            // Each command runs on its own and their results are collected, unlike PowerShell,
            // which chains the commands so that each one's output feeds the next.
            foreach (var command in Commands)
            {
                var get = GetTransportAgent.Match(command.CommandText);
                var uninstall = UninstallTransportAgent.Match(command.CommandText);
                if (!_exchangeCmdlets || !(get.Success || uninstall.Success))
                {
                    // An unknown command throws InvalidOperationException here, unlike PowerShell,
                    // which raises CommandNotFoundException.
                    throw new InvalidOperationException(@"The term '" + command.CommandText.Split(' ')[0] + @"' is not recognized as the name of a cmdlet, function, script file, or operable program.");
                }

                var identity = (get.Success ? get : uninstall).Groups[1].Value;
                var path = Path.Combine(Environment.GetEnvironmentVariable(@"ExchangeInstallPath"), @"TransportRoles", @"Shared", @"agents.config");
                var agentsConfig = XDocument.Load(path);
                var agents = agentsConfig.Descendants(@"agent").ToList();
                var index = agents.FindIndex(agent => (string)agent.Attribute(@"name") == identity);
                if (index < 0)
                {
                    Error.Items.Enqueue(@"Transport agent """ + identity + @""" was not found.");
                }
                else if (get.Success)
                {
                    results.Add(new PSObject(
                        new PSPropertyInfo(@"Identity", identity),
                        new PSPropertyInfo(@"Enabled", (bool)agents[index].Attribute(@"enabled")),
                        new PSPropertyInfo(@"Priority", index + 1)));
                }
                else
                {
                    agents[index].Remove();
                    agentsConfig.Save(path);
                }
            }

            return results;
        }

        public void Dispose()
        {
        }
    }
}

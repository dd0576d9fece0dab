/*
 * A command-line tool that removes two Exchange transport agents and unregisters their shared COM
 * DLL. Main accepts exactly one argument and checks the registry for the transport service. It
 * then stores the detected Exchange release in a static field and dispatches to UninstallRouting,
 * UninstallSmtp or Uninstall. Each of these asks Exchange for agent state by running
 * Get-TransportAgent in a PowerShell runspace loaded with the Exchange snap-in. It unregisters the
 * DLL with regsvr32 when the other agent does not keep it in use, runs Uninstall-TransportAgent,
 * and restarts the transport service once those commands succeed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Win32;

namespace ObvoVik.Exchange.TransportAgentManager
{
    /// <summary>
    /// ObvoVik Transport Agent manager
    /// </summary>
    public static class TransportAgentManagerUninstaller
    {
        #region AuxInterface

        private const int ExitSuccess = 0;
        private const int ExitFailure = 1;

        #endregion
        
        #region Registry keys

        // Registry keys
        private const string Hklm = @"HKEY_LOCAL_MACHINE\"; // "HKLM"
        private const string Hkcr = @"HKEY_CLASSES_ROOT\"; // HKCR

        #endregion

        #region Contstants

        // Parameters
        private const string UninstallCommand = @"Uninstall";
        private const string UninstallRoutingCommand = @"UninstallRouting";
        private const string UninstallSmtpCommand = @"UninstallSMTP";

        // Panda agent
        private const string TransportRoutingAgent = @"ObvoVik for Exchange Servers Routing Agent";
        private const string TransportSmtpAgent = @"ObvoVik for Exchange Servers SMTP Agent";
        private const string KeyGuidTransporte64 = Hkcr + @"CLSID\{07D6F8E1-397B-4045-934D-8998A4B8CF01}";
        /// <summary>
        /// The default value of this InprocServer32 subkey holds the registered DLL path;
        /// EstaRegistradoTransporte treats its presence as "registered".
        /// </summary>
        private const string KeyTransporte64 = Hkcr + @"CLSID\{07D6F8E1-397B-4045-934D-8998A4B8CF01}\InprocServer32";
        
        // register/unregister dll parameters
        private const string RegistroDllProcess = @"regsvr32.exe";
        private const string Transporte64Registrar = @"PSINExAnTransport64.dll";
        /// <summary>
        /// The install directory value is read through the 32-bit registry view; GetInstallPath
        /// uses it to locate the DLL passed to regsvr32.
        /// </summary>
        private const string KeyNanoavSetup64 = Hklm + @"SOFTWARE\Wow6432Node\ObvoVik\Nano Av\Setup";
        private const string ValuePath = @"Path";

        // Powershell
        private const string Powershell2007 = @"Microsoft.Exchange.Management.PowerShell.Admin";
        private const string Powershell2010 = @"Microsoft.Exchange.Management.PowerShell.E2010";

        // Service control parameters
        private const string ExchangeTransportService = @"MSExchangeTransport";
        
        // Detect if Exchange is installed
        private const string KeyExchangeMsexchangetransport = Hklm + @"SYSTEM\CurrentControlSet\Services\MSExchangeTransport";
        /// <summary>
        /// The transport service's ImagePath exists only when the service is registered, so its
        /// presence is the install test.
        /// </summary>
        private const string ValueImagePath = @"ImagePath";

        #endregion

        #region Fields

        /// <summary>
        /// Set once in Main before dispatch. Both the &gt;= checks in the uninstall methods and the
        /// snap-in choice in EjecutarComandosExchange read it, so it must be set before those run.
        /// </summary>
        private static ExchangeVersion _exchangeVersion;
        private static bool _exchangeInstalado;

        #endregion

        #region Entry Point

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        public static int Main(string[] args)
        {

            // Every execution is to uninstall.
            // Install and uninstall for mailboxes are no executed.

            var exitResult = ExitFailure;

            // Checking parameters
            if (args.GetLength(0) == 0)
            {
                TraceLog.WriteInConsole(@">> Error: Parameter required");
                return ExitFailure;
            } 
            // Exactly one argument is accepted, so args[0] is safe everywhere below, including the
            // final trace line.
            if (args.GetLength(0) > 1)
            {
                TraceLog.WriteInConsole(@">> Error: Extra parameter detected");
                return ExitFailure;
            } 
            try
            {
                // Detect exchange and version
                _exchangeInstalado = EstaExchangeInstalado();
                if (_exchangeInstalado)
                {
                    string version; 
                    _exchangeVersion = ExchangeDetection.GetExchangeServerVersion(out version);
                    if (!string.IsNullOrEmpty(version))
                    {
                        TraceLog.WriteInConsole(@"> MS Exchange version detected = " + _exchangeVersion + " (" + version + ")");
                    }
                    else
                    {
                        TraceLog.WriteInConsole(@"> MS Exchange version detected = " + _exchangeVersion);
                    }
                }
                else
                {
                    // With no transport role there is nothing to remove, so this counts as success
                    // rather than failure.
                    TraceLog.WriteInConsole(@">> Error: MS Exchange is not installed");
                    return ExitSuccess;
                }

                // Version MS Exchange supported?
                if (_exchangeVersion == ExchangeVersion.Unknown) 
                {
                    TraceLog.WriteInConsole(@">> Error: Cannot determine MS Exchange version");
                    return ExitFailure;
                }
                // Exchange 2003 is also treated as nothing to do and exits with success.
                if (_exchangeVersion == ExchangeVersion.v2003) 
                {
                    TraceLog.WriteInConsole(@">> Error: Incompatible version of MS Exchange with this manager");
                    return ExitSuccess;
                }

                // String switch matching is ordinal, so "uninstall" in lower case falls to the
                // default branch.
                switch (args[0])
                {
                    case UninstallRoutingCommand:
                        exitResult = UninstallRouting() ? ExitSuccess : ExitFailure;
                        break;

                    case UninstallSmtpCommand:
                        exitResult = UninstallSmtp() ? ExitSuccess : ExitFailure;
                        break;

                    case UninstallCommand:
                        exitResult = Uninstall() ? ExitSuccess : ExitFailure;
                        break;

                    // exitResult stays ExitFailure here, so an unknown command exits with 1.
                    default:
                        TraceLog.WriteInConsole(@"Parameter error (Note: This program is case sensitive) = " + args[0]);
                        break;
                }
            }
            catch(Exception ex)
            {
                // An exception from detection or dispatch also leaves exitResult at ExitFailure.
                TraceLog.WriteInConsole(@">> Exception in function Main = " + ex.Message);
            }

            var traceString = @"> Result " + args[0] + @": " + exitResult + @" => ";
            switch (exitResult)
            {
                case ExitSuccess:  traceString += @"Sucess"; break;
                case ExitFailure:  traceString += @"Failure"; break;
                default:            traceString += @"Unknown"; break;
            }
            TraceLog.WriteInConsole(traceString);

            return exitResult;
        }

        #endregion

        #region Uninstall

        /// <summary>
        /// Removes the routing agent. The DLL is unregistered only when the SMTP agent is not
        /// reported as enabled, and that query runs only on 2013 and later; older releases treat
        /// the SMTP agent as absent.
        /// </summary>
        private static bool UninstallRouting()
        {
            var smtpProtectionInstalled = false;
            if (_exchangeVersion >= ExchangeVersion.v2013)
            {
                smtpProtectionInstalled = EstaProteccionInstalada(false);
            }

            var resultado = true;
            if (EstaRegistradoTransporte() && !smtpProtectionInstalled)
            {
                // Remove Transport to register list
                resultado = RegistrarDll(GetPathTransporteRegistro(), false);
            }

            var commandList = new StringCollection();
            // "Installed" here means Get-TransportAgent reported Enabled true, so an agent present
            // but disabled is not uninstalled by this call.
            if (EstaProteccionInstalada(true))
            {
                string comando;
                GetCommandDesinstalar(out comando, true);
                commandList.Add(comando);
                var commandResult = EjecutarComandosExchange(commandList);
                // The result combines the DLL step and the command step, but the service restart
                // depends only on the command succeeding.
                resultado &= commandResult;

                if (commandResult)
                {
                    ReiniciarServicio(ExchangeTransportService);
                }
            }

            return resultado;
        }

        /// <summary>
        /// Mirror of UninstallRouting for the SMTP agent. It refuses releases before 2013 with
        /// false and does nothing else in that case.
        /// </summary>
        private static bool UninstallSmtp()
        {
            bool smtpProtectionInstalled;
            if (_exchangeVersion >= ExchangeVersion.v2013)
            {
                smtpProtectionInstalled = EstaProteccionInstalada(false);
            }
            else
            {
                TraceLog.WriteInConsole(@">> Error: Incompatible command with this MS Exchange version");
                return false;
            }

            var registered = EstaRegistradoTransporte(); 
            var routingProtectionInstalled = EstaProteccionInstalada(true);
            var resultado = true;
            // The DLL stays registered while the routing agent is still enabled.
            if (registered && !routingProtectionInstalled)
            {
                // Remove Transport to register list
                resultado = RegistrarDll(GetPathTransporteRegistro(), false);
            }

            var commandList = new StringCollection();
            if (smtpProtectionInstalled)
            {
                string comando;
                GetCommandDesinstalar(out comando, false);
                commandList.Add(comando);
                var commandResult = EjecutarComandosExchange(commandList);
                resultado &= commandResult;

                if (commandResult)
                {
                    ReiniciarServicio(ExchangeTransportService);
                }
            }

            return resultado;
        }

        /// <summary>
        /// Removes both agents. The DLL is unregistered whenever it is registered, whatever the
        /// agent state, and up to two uninstall commands run in one runspace followed by a single
        /// service restart.
        /// </summary>
        private static bool Uninstall()
        {
            // Check if smtp agent is installed
            var smtpProtectionInstalled = false;
            if (_exchangeVersion >= ExchangeVersion.v2013)
            {
                smtpProtectionInstalled = EstaProteccionInstalada(false);
            }

            var resultado = true;   // Only check dll register fails
            if (EstaRegistradoTransporte())
            {
                // Remove Transport to register list
                resultado = RegistrarDll(GetPathTransporteRegistro(), false);
            }

            // In some exchange testing uninstall agents uninstall the sender and receiver agent 
            // too. To check if this behaviour is correct and for compatibility purpose do in 
            // two separated commands.
            string comando;
            var commandList = new StringCollection();
            var routingProtectionInstalled = EstaProteccionInstalada(true);
            if (routingProtectionInstalled)
            {
                // This command is to be executed in mailbox servers.
                // The uninstall(=remove?) commands are no working. An exception is thrown and the application show a warning message.
                // These kind of exchange configurations are not supported.
                // A error screen is showed. 
                // There are commands to remove agent and role (Uninstall-TransportAgent or Uninstall-AntispamAgents (2010, 2013))
                GetCommandDesinstalar(out comando, true);
                commandList.Add(comando);
            }

            if (smtpProtectionInstalled)
            {
                // This command is to be executed in mailbox servers
                // The uninstall(=remove?) commands are no working. An exception is thrown and the application show a warning message.
                // These kind of exchange configurations are not supported.
                // A error screen is showed. 
                // There are commands to remove agent and role (Uninstall-TransportAgent or Uninstall-AntispamAgents (2010, 2013))
                GetCommandDesinstalar(out comando, false);
                commandList.Add(comando);
            }

            // Execute commands
            if (routingProtectionInstalled | smtpProtectionInstalled)
            {
                var commandResult = EjecutarComandosExchange(commandList);
                resultado &= commandResult;

                if (commandResult)
                {
                    ReiniciarServicio(ExchangeTransportService);
                }
            }

            return resultado;
        }
       

        /// <summary>
        /// Builds the full path to regsvr32 in the system folder and runs it silently (/s), adding
        /// /u to unregister. For example, unregistering gives the parameters /s /u "&lt;install
        /// path&gt;PSINExAnTransport64.dll".
        /// </summary>
        private static bool RegistrarDll(string path, bool registrar)
        {
            var process = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // The system folder path is given a trailing backslash if it lacks one, so the
            // executable name can be appended directly.
            if (!process.EndsWith(@"\"))
            {
                process += @"\";
            }

            process += RegistroDllProcess;

            const string quote = @"""";

            var parameters = @"/s";
            if (!registrar)
            {
                parameters += @" /u";
            }
            parameters += @" " + quote + path + quote;

            // Execute
            return EjecutarComando(process, parameters);
        }

        #endregion

        #region  ---=== Entry Point Auxiliar ===---

        /// <summary>
        /// When the install path cannot be read, GetInstallPath returns an empty string and only
        /// the bare DLL file name is passed on.
        /// </summary>
        private static string GetPathTransporteRegistro()
        {
            return GetInstallPath() + Transporte64Registrar;
        }

        /// <summary>
        /// Runs a process hidden, with stdout redirected and logged. Returns what Process.Start
        /// returns, or false if starting or reading throws.
        /// </summary>
        private static bool EjecutarComando(string process, string parameters)
        {
            bool result;
            try
            {
                TraceLog.WriteInConsole(@"> Process = " + process);
                TraceLog.WriteInConsole(@"> Parameters = " + parameters);

                var procStartInfo = new ProcessStartInfo(process, parameters)
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var proceso = new Process {StartInfo = procStartInfo})
                {
                    result = proceso.Start();

                    // Obtener salida
                    var traceData = proceso.StandardOutput.ReadToEnd();
                    if (traceData.Length != 0)
                    {
                        TraceLog.WriteInConsole(@"> Output: " + traceData);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceLog.WriteInConsole(@">> Exception in function EjecutarComando = " + ex.Message);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Restarts a Windows service. Running, paused and pending-to-run states are stopped first;
        /// Stopped and StopPending only need a start. Each wait allows up to five minutes. A
        /// timeout or any other exception is logged and swallowed, so the caller's result does not
        /// reflect a failed restart.
        /// </summary>
        private static void ReiniciarServicio(string servicio)
        {
            var serviceController = new ServiceController(servicio);
            try
            {
                var serviceNeedsStop = true;
                switch (serviceController.Status)
                {
                    case ServiceControllerStatus.Running:
                        break;

                    case ServiceControllerStatus.StartPending:
                    case ServiceControllerStatus.ContinuePending:
                        TraceLog.WriteInConsole(@"> Waiting for " + servicio + @", service is running");
                        serviceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 5, 0));
                        break;

                    case ServiceControllerStatus.PausePending:
                        TraceLog.WriteInConsole(@"> Waiting for " + servicio + @", service is paused");
                        // After reaching Paused, serviceNeedsStop is still true, so the service is
                        // then stopped and started like a running one.
                        serviceController.WaitForStatus(ServiceControllerStatus.Paused, new TimeSpan(0, 5, 0));
                        break;

                    case ServiceControllerStatus.StopPending:
                        TraceLog.WriteInConsole(@"> Waiting for " + servicio + @", service is stopped");
                        serviceController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 5, 0));
                        serviceNeedsStop = false;
                        break;

                    case ServiceControllerStatus.Stopped:
                        serviceNeedsStop = false;
                        break;
                }

                if (serviceNeedsStop)
                {
                    TraceLog.WriteInConsole(@"> Sending stop to " + servicio);
                    serviceController.Stop();
                    TraceLog.WriteInConsole(@"> Waiting for " + servicio + @", service is stopped");
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 5, 0));
                }
                TraceLog.WriteInConsole(@"> Sending start to " + servicio);
                serviceController.Start();
                TraceLog.WriteInConsole(@"> Waiting for " + servicio + @", service is running");
                serviceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 5, 0));

                // Exchange service need time to initialize (one moment after change status to running). It's needed wait a
                // few seconds to avoid exchange errors.
                TraceLog.WriteInConsole(@"> Waiting 10 seconds for security reason");
                // Fixed 10-second pause after Running is reported, before the caller goes on.
                Thread.Sleep(10000);
            }
            catch (Exception ex)
            {
                TraceLog.WriteInConsole(@">> Exception in function ReiniciarServicio = " + ex.Message);
            }
            finally
            {
                serviceController.Dispose();
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Builds, for example, Uninstall-TransportAgent -Identity "&lt;agent name&gt;"
        /// -confirm:$false. The routing flag picks which agent name goes inside the quotes, and
        /// -confirm:$false suppresses the interactive prompt that would otherwise stall the
        /// runspace.
        /// </summary>
        private static void GetCommandDesinstalar(out string command, bool routing)
        {
            // Uninstall-TransportAgent -Identity "ObvoVik for Exchange Servers Routing Agent"
            // Uninstall-TransportAgent -Identity "ObvoVik for Exchange Servers SMTP Agent" -confirm:$false
            command = @"Uninstall-TransportAgent -Identity """;
            if (routing)
            {
                command += TransportRoutingAgent;
            }
            else
            {
                command += TransportSmtpAgent;
            }
            command += @""" -confirm:$false";
        }

        /// <summary>
        /// Same quoting as the uninstall command but without -confirm, since Get-TransportAgent
        /// only reads state.
        /// </summary>
        private static void GetCommandEstadoAgente(out string command, bool routing)
        {
            // Get-TransportAgent -Identity "ObvoVik for Exchange Servers Routing Agent"
            command = @"Get-TransportAgent -Identity """;
            if (routing)
            {
                command += TransportRoutingAgent;
            }
            else
            {
                command += TransportSmtpAgent;
            }
            command += @"""";
        }

        #endregion

        #region Install status functions

        /// <summary>
        /// Ensures a trailing backslash so a file name can be appended; "C:\Dir" becomes "C:\Dir\".
        /// A missing value or a read exception yields an empty string.
        /// </summary>
        private static string GetInstallPath()
        {
            string installPath;
            try
            {
                installPath = (string)Registry.GetValue(KeyNanoavSetup64, ValuePath, null);

                if(installPath != null)
                {
                    if (!installPath.EndsWith(@"\"))
                    {
                        installPath += @"\";
                    }
                }
                else
                {
                    TraceLog.WriteInConsole(@">> Error: Unable to determine Panda installation path");
                    installPath = "";
                }
            }
            catch (Exception ex)
            {
                TraceLog.WriteInConsole(@">> Exception in function GetInstallPath = " + ex.Message);
                installPath = "";
            }
            return installPath;
        }

        /// <summary>
        /// Any registry exception is logged and reported as not installed.
        /// </summary>
        private static bool EstaExchangeInstalado()
        {
            var installed = false;
            try
            {
                if ((string)Registry.GetValue(KeyExchangeMsexchangetransport, ValueImagePath, null) != null)
                {
                    installed = true;
                }
            }
            catch (Exception ex)
            {
                TraceLog.WriteInConsole(@">> Exception in function EstaExchangeInstalado = " + ex.Message);
            }

            TraceLog.WriteInConsole(@"> Installed transport role = " + installed);
            return installed;
        }
     
        /// <summary>
        /// Runs Get-TransportAgent for one agent and reads the Enabled property of each returned
        /// object; the last value seen wins. If the command reports errors, returns no objects or
        /// lacks Enabled, the result is false.
        /// </summary>
        private static bool EstaProteccionInstalada(bool routing)
        {
            var installed = false;

            // Check routing protection
            string comando;
            GetCommandEstadoAgente(out comando, routing);

            // Execute
            ICollection<PSObject> results;
            var resultado = EjecutarComandosExchange(new StringCollection { comando }, out results);
            try
            {
                if (resultado && results != null)
                {
                    // If enabled, agent is installed and active
                    foreach (var psObject in results)
                    {
                        foreach (var property in psObject.Properties.Where(property => property.Name == "Enabled"))
                        {
                            installed = (bool)property.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceLog.WriteInConsole(@">> Exception in function EstaProteccionInstalada = " + ex.Message);
            }

            TraceLog.WriteInConsole(@"> Panda protection installed and enabled = " + installed);
            return installed;
        }
     
        /// <summary>
        /// Wrapper that runs the commands and dumps every property of the returned objects to the
        /// console. Its result is the runner's result unchanged.
        /// </summary>
        private static bool EjecutarComandosExchange(StringCollection exchangeCommands)
        {
            ICollection<PSObject> results;
            var resultado = EjecutarComandosExchange(exchangeCommands, out results);
            try
            {
                if (results != null)
                {
                    foreach (var psObject in results)
                    {
                        foreach (var property in psObject.Properties)
                        {
                            TraceLog.WriteInConsole(@"Property: " + property.Name + @" = " + property.Value + @" " + property.TypeNameOfValue + @" " + property.MemberType);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceLog.WriteInConsole(@">> Exception in funtion EjecutarComandosExchange = " + ex.Message);
            }

            return resultado;
        }

        /// <summary>
        /// Opens one runspace with the Exchange snap-in and runs each command in its own pipeline.
        /// The result starts true and turns false when any command writes to the error stream or
        /// runspace setup throws. An exception inside one command's pipeline is logged and the loop
        /// moves on without changing the result.
        /// </summary>
        private static bool EjecutarComandosExchange(StringCollection exchangeCommands, out ICollection<PSObject> results)
        {
            results = null;
            var result = true;
            try
            {
                // AddPSSnapIn or CreateRunspace throw exception if the respective dll is not registered so it's not necessary to check versions
                var configuration = RunspaceConfiguration.Create();
                if (configuration != null)
                {
                    PSSnapInException snapInException;
                    // Unknown and 2003 get no snap-in at all; Main exits before reaching here for
                    // those.
                    if (_exchangeVersion == ExchangeVersion.v2007)
                    {
                        configuration.AddPSSnapIn(Powershell2007, out snapInException);
                    }
                    else if (_exchangeVersion >= ExchangeVersion.v2010)
                    {
                        configuration.AddPSSnapIn(Powershell2010, out snapInException);
                    }

                    // Isolated environment
                    var runspace = RunspaceFactory.CreateRunspace(configuration);
                    // The runspace is shared by every command in the list and closed only after
                    // the loop.
                    runspace.Open();

                    // Execute commands
                    foreach (var comando in exchangeCommands)
                    {
                        // The true argument marks the text as a script, so the whole line
                        // including its -Identity and -confirm parameters is parsed by PowerShell.
                        var powershellCmd = new Command(comando, true);
                        TraceLog.WriteInConsole(@"Command = " + comando);
                        try
                        {
                            using (var pipeLine = runspace.CreatePipeline())
                            {
                                pipeLine.Commands.Add(powershellCmd);
                                // results is replaced on each iteration, so after a multi-command
                                // run the caller sees only the last command's output.
                                results = pipeLine.Invoke(comando);

                                // Easy way to detect error messages
                                var errorList = pipeLine.Error;
                                if (errorList != null && errorList.Count > 0)
                                {
                                    TraceLog.WriteInConsole(@"Error count: " + errorList.Count);
                                    // Only the first error record is read and printed, even when
                                    // Count is larger.
                                    TraceLog.WriteInConsole(errorList.Read().ToString());

                                    result = false;
                                }

                                // To result (not generic speaking)
                                var outputList = pipeLine.Output;
                                if (outputList != null && outputList.Count > 0)
                                {
                                    TraceLog.WriteInConsole(@"Output count: " + outputList.Count);
                                    TraceLog.WriteInConsole(outputList.Read().ToString());
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            TraceLog.WriteInConsole(@">> Exception in funtion EjecutarComandosExchange foreach = " + ex.Message);
                        }
                    }

                    // Close runspace
                    runspace.Close();
                }
            }
            catch (Exception ex)
            {
                TraceLog.WriteInConsole(@">> Exception in function EjecutarComandosExchange = " + ex.Message);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Passing null as the value name reads the key's default value, which is where the
        /// InprocServer32 DLL path is stored. A missing key or value gives null, so the result is
        /// false.
        /// </summary>
        private static bool EstaRegistradoTransporte()
        {
            var registered = false;
            try
            {
                if ((string)Registry.GetValue(KeyTransporte64, null, null) != null)
                {
                    registered = true;
                }
            }
            catch (Exception ex)
            {
                TraceLog.WriteInConsole(@">> Exception in function EstaRegistradoTransporte = " + ex.Message);
            }

            TraceLog.WriteInConsole(@"> Panda transport agent registered = " + registered);
            return registered;
        }

        #endregion
    }
}

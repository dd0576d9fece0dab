// Stand-in for the Windows service control manager (System.ServiceProcess.ServiceController), used
// when the program is built off Windows. A service exists when the registry lists it under
// HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services; its state lives in this process and starts
// Running. Only the members the program calls.
using System;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    /// <summary>
    /// The values Windows gives each state.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController : IDisposable
    {
        private const string KeyServices = @"SYSTEM\CurrentControlSet\Services\";

        private readonly string _serviceName;
        private ServiceControllerStatus _status = ServiceControllerStatus.Running;

        public ServiceController(string name)
        {
            _serviceName = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                CheckServiceExists();
                return _status;
            }
        }

        public void Stop()
        {
            CheckServiceExists();
            _status = ServiceControllerStatus.Stopped;
        }

        public void Start()
        {
            CheckServiceExists();
            _status = ServiceControllerStatus.Running;
        }

        /// <summary>
        /// No state changes while waiting here, so a state other than the one asked for times out
        /// at once.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            if (Status != desiredStatus)
            {
                throw new TimeoutException(@"Time out has expired and the operation has not been completed.");
            }
        }

        /// <summary>
        /// The state lives in this process, so there is no handle to release.
        /// </summary>
        public void Dispose()
        {
        }

        private void CheckServiceExists()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(KeyServices + _serviceName))
            {
                if (key == null)
                {
                    throw new InvalidOperationException(@"Service " + _serviceName + @" was not found on computer '.'.");
                }
            }
        }
    }
}

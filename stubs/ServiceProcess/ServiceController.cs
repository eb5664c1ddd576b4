// Stand-in for the Windows service controller (System.ServiceProcess), which Mono does not implement.
// A SQL Server service "MSSQL$<instance>" is Running when the SQL Browser at loopback answers for its instance;
// there is no service manager here to start one.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        private readonly string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                string instance = name.Substring(name.IndexOf('$') + 1);
                byte[] request = Encoding.ASCII.GetBytes("\x04" + instance);
                using (UdpClient browser = new UdpClient(AddressFamily.InterNetwork))
                {
                    browser.Client.ReceiveTimeout = 1000;
                    try
                    {
                        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        browser.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, 1434));
                        return browser.Receive(ref from)[0] == 0x05 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
                    }
                    catch (SocketException)
                    {
                        return ServiceControllerStatus.Stopped;
                    }
                }
            }
        }

        public void Refresh()
        {
        }

        public void Start()
        {
            throw new InvalidOperationException("Cannot start service " + name + ": there is no service manager on this machine.");
        }
    }
}

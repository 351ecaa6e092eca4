using System;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

namespace MyCellPro.Tests
{
    /// <summary>
    /// The printer check made before a label is printed, against printers written into Mono's
    /// registry.
    /// </summary>
    public class PrinterCheckTests
    {
        const string Printers = @"SYSTEM\CurrentControlSet\Control\Print\Printers\";
        const string TcpPorts = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\";

        static void AddPrinter(string name, string port)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Printers + name))
                key.SetValue("Port", port);
        }

        [Theory]
        [InlineData("127.0.0.1", null)]
        [InlineData("", "localhost")] // a port set up by host name keeps an empty IPAddress
        public void NetworkPrinterIsReachableOnlyWhileItsPortListens(string ipAddress, string hostName)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int tcpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            string name = "Label printer " + tcpPort;
            AddPrinter(name, "IP_127.0.0.1_" + tcpPort);
            using (var key = Registry.LocalMachine.CreateSubKey(TcpPorts + "IP_127.0.0.1_" + tcpPort))
            {
                key.SetValue("IPAddress", ipAddress);
                if (hostName != null) key.SetValue("HostName", hostName);
                key.SetValue("Protocol", 1);
                key.SetValue("PortNumber", tcpPort);
            }
            // The first connect of a process can be slow under Mono; warm it up.
            using (var warm = new TcpClient()) warm.Connect(IPAddress.Loopback, tcpPort);

            Assert.True(PrinterChecker.Program.CheckPrinterName(name));
            listener.Stop();
            Assert.False(PrinterChecker.Program.CheckPrinterName(name));
        }

        [Theory]
        [InlineData("WSD-4f1c")]
        [InlineData("FILE:")]
        public void PrinterOnAPortThatIsNotProbedIsNotReachable(string port)
        {
            // A printer with no port at all is answered only after the Windows spooler and
            // SetupAPI list the printers, which Mono does not have.
            AddPrinter("Printer on " + port, port);
            Assert.False(PrinterChecker.Program.CheckPrinterName("Printer on " + port));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace KitchenPrinterCopier.Tests
{
    /// <summary>
    /// Runs NativePrinterSystem on the spooler stand-in seeded from stubs/winspool/printers.txt. The
    /// spooler lives as long as the test process, so each test creates its own names.
    /// </summary>
    public class SpoolerTests
    {
        readonly NativePrinterSystem system = new NativePrinterSystem();

        static void AllCreated(List<CopyResult> results, int count)
        {
            Assert.Equal(count, results.Count);
            Assert.All(results, r => Assert.True(r.Created, r.Error));
        }

        [Fact]
        public void LoadingReadsTheSeedQueuesSharesAndPorts()
        {
            List<PrinterSummary> printers = system.ListPrinters();
            List<string> names = printers.Select(p => p.Name).ToList();
            Assert.Equal(names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase), names);
            Assert.Subset(new HashSet<string>(names), new HashSet<string> { "KP-1", "Office Laser", @"\\kitchen-server\Expo" });
            PrinterSummary source = printers.Single(p => p.Name == "KP-1");
            Assert.Equal(new object[] { "Kitchen Thermal 80", "IP_kitchen-pass", "KP-1", true, true }, new object[] { source.Driver, source.Port, source.ShareName, source.Shared, source.Published });
            Assert.Subset(new HashSet<string>(system.ListShares()), new HashSet<string> { "Scans", "KP-1" });
            Assert.Subset(new HashSet<string>(system.ListPorts()), new HashSet<string> { "LPT1:", "IP_kitchen-pass" });
            TcpPortSettings port = system.ReadTcpPort("ip_kitchen-pass");
            Assert.Equal(new object[] { "kitchen-pass.local", 1u, 9100u, true, "public", 1u }, new object[] { port.Host, port.Protocol, port.PortNumber, port.SnmpEnabled, port.Community, port.SnmpIndex });
            Assert.Null(system.ReadTcpPort("LPT1:"));
        }

        [Fact]
        public void CopiesOnTheSourcePortKeepItsSettingsAndSharing()
        {
            string[] names = { "Reuse-1", "Reuse-2" };
            AllCreated(new Copier(system).Run("KP-1", names, delegate { }, true), 2);
            PrinterSnapshot source = system.Read("KP-1");
            foreach (string name in names)
            {
                PrinterSnapshot copy = system.Read(name);
                // The seed's KP-1 has "Print spooled documents first" (0x200) among its attributes.
                Assert.Equal(new object[] { source.Printer.Driver, source.Printer.Port, source.Comment, source.Location, source.Priority, source.Printer.Attributes, name, true, true },
                    new object[] { copy.Printer.Driver, copy.Printer.Port, copy.Comment, copy.Location, copy.Priority, copy.Printer.Attributes, copy.Printer.ShareName, copy.Printer.Shared, copy.Printer.Published });
                Assert.Equal(source.GlobalDefaults.Skip(64), copy.GlobalDefaults.Skip(64));
                Assert.Equal(source.UserDefaults.Skip(64), copy.UserDefaults.Skip(64));
                Assert.Equal(source.Permissions, copy.Permissions);
                Assert.Contains(copy.DriverValues, v => v.Key == @"PrinterDriverData\Logo" && v.Name == "Header" && v.Type == 1);
            }
            Assert.Contains("Reuse-2", system.ListShares());

            AllCreated(new Copier(system).Run("Office Laser", new[] { "Office Copy 1" }, delegate { }, false), 1);
            PrinterSnapshot unshared = system.Read("Office Copy 1");
            Assert.Equal(new object[] { "LPT1:", "Back office", false }, new object[] { unshared.Printer.Port, unshared.Comment, unshared.Printer.Shared });
            Assert.DoesNotContain("Office Copy 1", system.ListShares());
        }

        [Fact]
        public void CopiesWithSeparatePortsGetANewPortEach()
        {
            string[] names = { "Sep-1", "Sep-2" };
            // As MainForm builds it for Generic / Text Only with sharing.
            NetworkPlan plan = new NetworkPlan { Settings = new TcpPortSettings { Host = "kitchen-pass-2.local" }, Ports = NetworkPlan.PlanPorts(names, system.ListPorts()) };
            AllCreated(new Copier(system).Run("KP-1", names, delegate { }, true, plan), 2);
            for (int i = 0; i < names.Length; i++)
            {
                PrinterSnapshot copy = system.Read(names[i]);
                Assert.Equal(new object[] { NetworkPlan.GenericDriverName, plan.Ports[i], names[i] }, new object[] { copy.Printer.Driver, copy.Printer.Port, copy.Printer.ShareName });
                Assert.True(plan.Settings.Matches(system.ReadTcpPort(plan.Ports[i])));
            }

            PrinterSnapshot source = system.Read("KP-1");
            TcpPortSettings settings = system.ReadTcpPort(source.Printer.Port).Clone();
            settings.Host = "kitchen-pass-3.local";
            NetworkPlan driverPlan = new NetworkPlan { Settings = settings, Ports = NetworkPlan.PlanPorts(new[] { "Drv-1" }, system.ListPorts()), GenericDriver = false };
            AllCreated(new Copier(system).Run("KP-1", new[] { "Drv-1" }, delegate { }, true, driverPlan), 1);
            PrinterSnapshot sourceDriver = system.Read("Drv-1");
            Assert.Equal(source.Printer.Driver, sourceDriver.Printer.Driver);
            Assert.Equal(source.GlobalDefaults.Skip(64), sourceDriver.GlobalDefaults.Skip(64));
            TcpPortSettings port = system.ReadTcpPort(sourceDriver.Printer.Port);
            Assert.Equal(new object[] { "kitchen-pass-3.local", true }, new object[] { port.Host, port.SnmpEnabled });
        }

        [Fact]
        public void ANameThatNowExistsStopsTheRunBeforeAnythingIsCreated()
        {
            int printers = system.ListPrinters().Count;
            Exception error = Assert.Throws<InvalidOperationException>(() => new Copier(system).Run("KP-1", new[] { "Clash-1", "office laser" }, delegate { }, true));
            Assert.StartsWith("office laser or its numbered equivalent now exists", error.Message);
            Assert.Equal(printers, system.ListPrinters().Count);
        }

        [Fact]
        public void ACopyThatFailsAfterItsPortWasAddedRemovesThePortAndStopsTheRun()
        {
            string[] names = { "Label-1", "Label-2" };
            // Old Label's driver is no longer installed, so the spooler refuses a queue with it.
            NetworkPlan plan = new NetworkPlan { Settings = new TcpPortSettings { Host = "label-printer" }, Ports = NetworkPlan.PlanPorts(names, system.ListPorts()), GenericDriver = false, Shared = false };
            CopyResult failed = Assert.Single(new Copier(system).Run("Old Label", names, delegate { }, false, plan));
            Assert.False(failed.Created);
            Assert.StartsWith("Create Label-1: ", failed.Error);
            Assert.EndsWith("The unused new TCP/IP port was removed.", failed.Error);
            Assert.DoesNotContain(plan.Ports[0], system.ListPorts());
            Assert.DoesNotContain(system.ListPrinters(), p => p.Name.StartsWith("Label-"));
        }
    }
}

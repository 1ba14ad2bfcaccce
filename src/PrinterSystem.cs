/*
 * Defines the contracts for a printer backend. IPrinterSystem lists printers and shares, reads a
 * printer into a snapshot, and creates a printer from one. INetworkPrinterSystem adds TCP port and
 * generic-driver operations.
 */
using System.Collections.Generic;

namespace KitchenPrinterCopier
{
    public interface INetworkPrinterSystem : IPrinterSystem
    {
        List<string> ListPorts();
        TcpPortSettings ReadTcpPort(string name);
        void AddTcpPort(string name, TcpPortSettings settings);
        void RemoveUnusedTcpPort(string name);
        void EnsureGenericDriver();
    }

    public interface IPrinterSystem
    {
        List<PrinterSummary> ListPrinters();
        List<string> ListShares();
        PrinterSnapshot Read(string name);
        CopyResult Create(PrinterSnapshot source, string name);
    }
}

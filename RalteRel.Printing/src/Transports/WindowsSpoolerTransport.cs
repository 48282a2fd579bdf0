/*
 * Sends raw bytes to a named Windows printer queue through winspool P/Invoke calls. The first
 * SendAsync opens the printer and starts one RAW document and page, keeping the handle in _handle;
 * later sends write into that same job, and DisposeAsync ends the page and document and closes the
 * handle. IsConnectedAsync only opens and closes the printer as a probe unless a job is already
 * open. ListPrinters is a separate static helper that enumerates queue names in two calls, first
 * for the buffer size and then for the data.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using RalteRel.Printing.EscPos;
using RalteRel.Printing.Exceptions;

namespace RalteRel.Printing.Transports;

/// <summary>
/// Sends RAW bytes to a Windows printer queue through the spooler (winspool.drv); Windows only.
/// One spooler document is opened on first use and ended when disposed, so a receipt is one job.
/// A USB receipt printer is reached this way too: its driver (or "Generic / Text Only" on the
/// USB00x port) installs it as a Windows queue, so a Usb profile names that queue.
/// </summary>
public sealed class WindowsSpoolerTransport(string printerName) : IPrinterTransport
{
    /// <summary>
    /// Zero means no job is open; nonzero is an open printer with a started document and page,
    /// owned until DisposeAsync.
    /// </summary>
    private IntPtr _handle;

    public string Description => printerName;

    /// <summary>Names of the installed printer queues, local and connected; empty off Windows.</summary>
    public static List<string> ListPrinters()
    {
        var names = new List<string>();
        if (!OperatingSystem.IsWindows()) return names;
        // The flags ask for both local and connected queues, and level 4 must match the
        // PrinterInfo4 layout read below.
        const int local = 2, connections = 4, level = 4;
        // This call passes no buffer only to learn the needed size; its failure result is expected
        // and ignored.
        EnumPrinters(local | connections, null, level, IntPtr.Zero, 0, out var needed, out _);
        if (needed == 0) return names;
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            // The structures sit one after another at the start of the buffer, and the strings
            // they point to also live in it, so names must be read before FreeHGlobal.
            if (!EnumPrinters(local | connections, null, level, buffer, needed, out _, out var count)) return names;
            var size = Marshal.SizeOf<PrinterInfo4>();
            for (var i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<PrinterInfo4>(buffer + i * size);
                if (Marshal.PtrToStringUni(info.PrinterName) is { } name) names.Add(name);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
        return names;
    }

    public Task<bool> IsConnectedAsync(CancellationToken ct = default)
    {
        // An open job already proves the queue works, so the spooler is not touched again.
        if (_handle != IntPtr.Zero) return Task.FromResult(true);
        if (!OperatingSystem.IsWindows() || !OpenPrinter(printerName, out var handle, IntPtr.Zero)) return Task.FromResult(false);
        ClosePrinter(handle);
        return Task.FromResult(true);
    }

    public Task SendAsync(byte[] data, CancellationToken ct = default)
    {
        // Cancellation is checked only once, before the write, because WritePrinter blocks until
        // it returns.
        ct.ThrowIfCancellationRequested();
        if (_handle == IntPtr.Zero) StartDocument();
        // A short write counts as failure; Win32Exception reads the last error recorded because
        // the import sets SetLastError.
        if (!WritePrinter(_handle, data, data.Length, out var written) || written != data.Length)
            throw new PrinterException($"Sending to printer '{printerName}' failed: {new Win32Exception().Message}");
        return Task.CompletedTask;
    }

    private void StartDocument()
    {
        if (!OperatingSystem.IsWindows())
            throw new PrinterException($"Printer '{printerName}' is a Windows printer queue; the spooler exists only on Windows.");
        if (!OpenPrinter(printerName, out var handle, IntPtr.Zero))
            throw new PrinterException($"Cannot open printer '{printerName}': {new Win32Exception().Message}");
        var doc = new DocInfo1 { DocName = "RalteRel receipt", DataType = "RAW" };
        // StartDocPrinter returns a job id, or 0 on failure; both it and the page must start
        // before any WritePrinter.
        if (StartDocPrinter(handle, 1, ref doc) == 0 || !StartPagePrinter(handle))
        {
            // The error text is captured before ClosePrinter, which could replace the last error.
            var error = new Win32Exception().Message;
            // _handle stays zero here, so the next send tries to start a new job again.
            ClosePrinter(handle);
            throw new PrinterException($"Cannot start a print job on '{printerName}': {error}");
        }
        _handle = handle;
    }

    public ValueTask DisposeAsync()
    {
        if (_handle != IntPtr.Zero)
        {
            // Page, document and handle are closed in the reverse order of StartDocument; the job
            // completes only here.
            EndPagePrinter(_handle);
            EndDocPrinter(_handle);
            ClosePrinter(_handle);
            _handle = IntPtr.Zero;
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Sequential Unicode layout matching the DOC_INFO_1 fields; a null OutputFile sends the job to
    /// the printer rather than a file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        public string DocName;
        public string? OutputFile;
        public string DataType;
    }

    /// <summary>
    /// The names are kept as IntPtr because they point into the enumeration buffer and are read
    /// with PtrToStringUni.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PrinterInfo4
    {
        public IntPtr PrinterName;
        public IntPtr ServerName;
        public uint Attributes;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr handle, int level, ref DocInfo1 docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, byte[] data, int count, out int written);

    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(int flags, string? name, int level, IntPtr buffer, int size, out int needed, out int returned);
}

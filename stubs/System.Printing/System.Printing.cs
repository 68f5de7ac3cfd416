// Replaces the framework's System.Printing (and ReachFramework), which Mono does not have, with the
// members PaperSourceExplorer calls, on CUPS through libcups: one PrintQueue per CUPS destination,
// its capabilities read from the queue's PPD file (*InputSlot, *PaperDimension, *MediaType).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Printing
{
    public enum EnumeratedPrintQueueTypes { Local, Connections }

    public class PrintServer
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct cups_dest_t { public IntPtr name, instance; public int is_default, num_options; public IntPtr options; }

        [DllImport("libcups.so.2")] private static extern int cupsGetDests(out IntPtr dests);
        [DllImport("libcups.so.2")] private static extern IntPtr cupsGetOption(string name, int num_options, IntPtr options);
        [DllImport("libcups.so.2")] private static extern void cupsFreeDests(int num_dests, IntPtr dests);

        // Every CUPS destination, local or not.
        public PrintQueueCollection GetPrintQueues(EnumeratedPrintQueueTypes[] types)
        {
            // The types argument is never read, unlike the framework, which returns only queues of
            // the requested kinds.
            PrintQueueCollection queues = new PrintQueueCollection();
            IntPtr dests;
            int count = cupsGetDests(out dests);
            for (int i = 0; i < count; i++)
            {
                cups_dest_t dest = (cups_dest_t)Marshal.PtrToStructure(dests + i * Marshal.SizeOf(typeof(cups_dest_t)), typeof(cups_dest_t));
                string location = Marshal.PtrToStringAnsi(cupsGetOption("printer-location", dest.num_options, dest.options));
                queues.Add(new PrintQueue(Marshal.PtrToStringAnsi(dest.name), location ?? ""));
            }
            cupsFreeDests(count, dests);
            return queues;
        }
    }

    public class PrintQueueCollection : List<PrintQueue> { }

    public class PrintQueue
    {
        [DllImport("libcups.so.2")] private static extern IntPtr cupsGetPPD(string name);

        private static Regex ppdChoice = new Regex("^\\*(InputSlot|PaperDimension|MediaType)\\s+([^/:\\s]+)[^:]*:\\s*\"([^\"]*)");
        private PrintCapabilities capabilities;

        internal PrintQueue(string fullName, string location)
        {
            FullName = fullName;
            Location = location;
        }

        public string FullName { get; private set; }
        public string Location { get; private set; }

        // Read once from the PPD file that CUPS hands out for this queue; a queue without one has no capabilities.
        public PrintCapabilities GetPrintCapabilities()
        {
            if (capabilities != null) return capabilities;
            capabilities = new PrintCapabilities();
            string ppd = Marshal.PtrToStringAnsi(cupsGetPPD(FullName));
            if (ppd == null) return capabilities;
            foreach (string line in File.ReadAllLines(ppd))
            {
                Match choice = ppdChoice.Match(line);
                if (!choice.Success) continue;
                string keyword = choice.Groups[2].Value;
                switch (choice.Groups[1].Value)
                {
                    case "InputSlot": capabilities.InputBinCapability.Add(new InputBin(keyword)); break;
                    case "MediaType": capabilities.PageMediaTypeCapability.Add(new PageMediaType(keyword)); break;
                    default:
                        string[] dimension = choice.Groups[3].Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        capabilities.PageMediaSizeCapability.Add(new PageMediaSize(keyword + " (" + string.Join(" x ", dimension) + ")"));
                        break;
                }
            }
            File.Delete(ppd);
            return capabilities;
        }
    }

    public class PrintCapabilities
    {
        public List<InputBin> InputBinCapability = new List<InputBin>();
        public List<PageMediaSize> PageMediaSizeCapability = new List<PageMediaSize>();
        public List<PageMediaType> PageMediaTypeCapability = new List<PageMediaType>();
    }

    // A capability is shown by its PPD keyword; a page size with its dimension in points: "A4 (595 x 842)".
    public abstract class PrintCapability
    {
        private string text;
        protected PrintCapability(string text) { this.text = text; }
        public override string ToString() { return text; }
    }

    /// <summary>
    /// The framework's InputBin and PageMediaType are enums of standard values; here they are
    /// classes that hold whatever keyword the PPD file names.
    /// </summary>
    public class InputBin : PrintCapability { internal InputBin(string keyword) : base(keyword) { } }
    public class PageMediaSize : PrintCapability { internal PageMediaSize(string text) : base(text) { } }
    public class PageMediaType : PrintCapability { internal PageMediaType(string keyword) : base(keyword) { } }
}

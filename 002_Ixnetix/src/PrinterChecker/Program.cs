/*
 * Decides whether an installed Windows printer is reachable by reading its port from the registry
 * and probing that port according to its prefix. USB ports get several signals: the vendor and
 * product IDs are pulled from port-monitor registry values, then checked through SetupAPI device
 * queries, and COM ports named in those values are probed. IP_ ports are checked with a TCP
 * connect to the Standard TCP/IP Port settings, and COM ports with a native open. A second path
 * builds a sorted per-printer status listing that joins the spooler state with a quick port probe.
 * Registry lookups try the 64-bit view first, then the 32-bit view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PrinterChecker
{
    static class Program
    {

        /// <summary>
        /// Returns the formatted status lines built by PrintInstalledPrinters. The result is an
        /// empty array when no printer keys exist in either registry view.
        /// </summary>
        public static string[] CheckPrintersList()
        {
            return PrintInstalledPrinters();
        }

        public static void PrintPrintersProbe()
        {
            PrintPresentPnpPrinters();
        }

        /// <summary>
        /// Returns true when the printer's port shows any sign of a live device. Any error-free
        /// lookup that yields no port, or a port with an unhandled prefix, gives false.
        /// </summary>
        public static bool CheckPrinterName(string printerName)
        {
            // 1) Find Printer Port
            string port = GetPrinterPortFromRegistry(printerName);
            // No Port or PortName value was found under the printer's key in either view, so the
            // listing routines are run and the check fails.
            if (string.IsNullOrWhiteSpace(port))
            {
                PrintInstalledPrinters();
                PrintPresentPnpPrinters();
                return false;
            }

            bool checking;

            // Port prefixes are matched case-insensitively, so "usb001" takes this branch the same
            // as "USB001".
            if (port.StartsWith("USB", StringComparison.OrdinalIgnoreCase))
            {

                DumpPortMonitorFor(port);

                (bool? sp, Native.PrinterStatus st, Native.PrinterAttributes attr) = Native.TryGetSpoolerOnline(printerName);

                var bestId = TryGetBestUsbIdFromMonitors(port, out _, out _);

                (string vid, string pid) = SetupApi.TryParseVidPid(bestId);

                // This asks whether a USB printer interface exists for the IDs parsed from the
                // monitor's best candidate string.
                bool usbInterface = SetupApi.IsUsbPrinterInterfacePresentByVidPid(vid, pid);

                (bool found, string deviceId, string friendlyName, bool unknownPrinter) =
                    SetupApi.FindUsbPrintPnpByPort(port);

                // (1) Check COM from monitors and test it
                var comPorts = FindComPortsInMonitor(port);

                // Every COM port named in the monitor values is probed. A single port that opens,
                // or one that reports busy, is enough to set the flag.
                bool comProbeAny = false;
                if (comPorts.Count > 0)
                {
                    foreach (var com in comPorts)
                    {
                        (bool opened, bool busy) = Native.TryProbeComPort(com);
                        // If it opens or is found "in use", treat that as a signal that a printer stack is there
                        comProbeAny |= opened | busy;
                    }
                }

                // (2) Fallback: VID/PID presence
                bool anyPresent = SetupApi.IsAnyPresentDeviceWithVidPid(vid, pid);

                // Any one of the four signals makes the USB check pass. Spooler status is fetched
                // in this branch but plays no part in the result.
                checking = usbInterface || found || comProbeAny || anyPresent;

            }
            else if (port.StartsWith("IP_", StringComparison.OrdinalIgnoreCase))
            {
                (bool ok, string host, int rawPort, int protocol) = TryGetTcpSettingsFromRegistry(port);
                // Protocol 1 is RAW and uses the configured port number, which defaults to 9100
                // when absent. Protocol 2 is LPR and always uses 515. Any other value, or missing
                // TCP settings, fails here.
                if (ok && protocol == 1) // RAW
                {
                    checking = CanConnectTcp(host, rawPort);
                }
                else if (ok && protocol == 2) // LPR
                {
                    checking = CanConnectTcp(host, 515);
                }
                else
                {
                    checking = false;
                }
            }
            else if (port.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
            {
                (bool opened, bool busy) = Native.TryProbeComPort(port);
                // A busy port still counts as present, because another process holding it open
                // means the device exists.
                checking = opened || busy;
            }
            else if (port.StartsWith("WSD", StringComparison.OrdinalIgnoreCase) || port.StartsWith("IPP", StringComparison.OrdinalIgnoreCase))
            {
                // WSD and IPP ports have no probe here, so they are reported as not reachable.
                checking = false;
            }
            else
            {
                checking = false;
            }

            return checking;

        }

        /// <summary>
        /// Builds one line per installed printer, sorted by name with case ignored. Example: "-
        /// Office | Port=USB001 | Spooler=[OK] | PortProbe=[OK] | USBDiag=[if:1 pnp:Y stub:N sp:OK
        /// com:0 vidpid:1]".
        /// </summary>
        private static string[] PrintInstalledPrinters()
        {
            var lines = new List<string>();
            var list = EnumerateInstalledPrinters()
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With no printers at all, an empty array is returned rather than null.
            if (list.Count == 0)
            {
                return new string[0];
            }

            foreach (var p in list)
            {
                string name = p.Name;
                // Port is never null here, because EnumerateInstalledPrinters replaces a missing
                // value with an empty string, so the StartsWith calls below cannot throw.
                string port = p.Port;

                var baseLine =
                    $"- {name} | Port={port}";

                (bool? sp, Native.PrinterStatus st, Native.PrinterAttributes attr) =
                Native.TryGetSpoolerOnline(name);
                // Spooler state is tri-state: true gives [OK], false gives [X], and null, meaning
                // unknown, gives "?".
                string spTxt = sp == true ? "Spooler=[OK]" : sp == false ? "Spooler=[X]" : "Spooler=?";

                (bool? probeOk, string diag) =
                    ProbeByPortSimple(name, port);

                // A null probe result means the status could not be determined. That covers
                // WSD/IPP ports, unreadable TCP settings and any exception during probing.
                string probeTxt =
                probeOk is null ? "PortProbe=?" :
                (probeOk.Value ? "PortProbe=[OK]" : "PortProbe=[X]");

                // Build the combined line (keep the original + add Spooler/PortProbe + Diag)
                baseLine = $"{baseLine} | {spTxt} | {probeTxt}";
                // Only USB ports get the diagnostic segment appended. The TCP and COM diagnostics
                // from ProbeByPortSimple are computed but left off the line.
                if (port.StartsWith("USB", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(diag))
                {
                    baseLine = $"{baseLine} | {diag}";
                }

                lines.Add(baseLine);
            }

            return lines.ToArray();
        }

        private static void PrintPresentPnpPrinters()
        {
            foreach (var (id, desc) in EnumeratePresentPrinterPnP())
            {
            }

            // Raw USBPRINT device interfaces
            DumpUsbPrintInterfaces();

        }

        // ========= Port Probe (short/fast), reads only the main status =========
        private static (bool? ok, string diag) ProbeByPortSimple(string printerName, string portName)
        {
            // Every exception from registry, SetupAPI, native or socket calls is caught below, so
            // one bad printer yields an unknown status instead of aborting the whole listing.
            try
            {
                if (portName.StartsWith("USB", StringComparison.OrdinalIgnoreCase))
                {
                    (bool? sp, Native.PrinterStatus st, Native.PrinterAttributes attr) =
                    Native.TryGetSpoolerOnline(printerName);
                    // An unknown spooler state is shown as X in the diagnostic. The spooler never
                    // affects the ok result.
                    bool spOk = sp ?? false;

                    var bestId = TryGetBestUsbIdFromMonitors(portName, out _, out _);

                    (string vid, string pid) = SetupApi.TryParseVidPid(bestId);

                    // 1) Is there a USBPRINT stub directly? (the layer that make-model reads from DeviceInterfaceVidPid)
                    bool usbInterface = SetupApi.IsUsbPrinterInterfacePresentByVidPid(vid, pid);

                    (bool found, string deviceId, string friendlyName, bool unknownPrinter) =
                        SetupApi.FindUsbPrintPnpByPort(portName);

                    var comPorts = FindComPortsInMonitor(portName);
                    bool comProbeAny = false;
                    foreach (var com in comPorts)
                    {
                        (bool opened, bool busy) = Native.TryProbeComPort(com);
                        comProbeAny |= opened | busy;
                    }

                    // 3) fallback: does the VID/PID known from the monitor have any PnP device in the current ENUM?
                    bool anyPresent = SetupApi.IsAnyPresentDeviceWithVidPid(vid, pid);

                    // This uses the same four-way OR as CheckPrinterName, so the listing and the
                    // single-printer check agree for USB ports.
                    bool ok = usbInterface | found | comProbeAny | anyPresent;
                    // The flags read as follows: if is the USB printer interface, pnp is a
                    // matching print device found by port, and stub is the unknownPrinter flag
                    // from that lookup. sp is the spooler, com is any COM probe hit, and vidpid is
                    // any present device with those IDs.
                    string diag = $"USBDiag=[if:{(usbInterface ? 1 : 0)} pnp:{(found ? "Y" : "N")} stub:{(unknownPrinter ? "Y" : "N")} sp:{(spOk ? "OK" : "X")} com:{(comProbeAny ? 1 : 0)} vidpid:{(anyPresent ? 1 : 0)}]";

                    return (ok, diag);
                }
                else if (portName.StartsWith("IP_", StringComparison.OrdinalIgnoreCase))
                {
                    (bool ok, string host, int rawPort, int protocol) = TryGetTcpSettingsFromRegistry(portName);
                    if (!ok)
                    {
                        // The "no-reg" diagnostic means no host could be read for the port.
                        return (null, "TCPDiag=[no-reg]"); // status unknown (some cases are TCP but are not read)
                    }

                    // Unlike CheckPrinterName, every protocol other than 1 falls to port 515 here,
                    // not only protocol 2.
                    int p = (protocol == 1) ? rawPort : 515; // RAW or LPR/LPD
                    // A 300 ms timeout keeps the listing quick, against the 700 ms default that
                    // CheckPrinterName uses.
                    bool portOpen = CanConnectTcp(host, p, timeoutMs: 300);

                    string diag = $"TCPDiag=[host:{host} port:{p} ok:{(portOpen ? 1 : 0)}]";
                    return (portOpen, diag);
                }
                else if (portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                {
                    (bool opened, bool busy) = Native.TryProbeComPort(portName);
                    var ok = (opened || busy);
                    string diag = $"COMDiag=[ok:{(opened ? 1 : 0)} busy:{(busy ? 1 : 0)}]";
                    return (ok, diag);
                }
                else
                {
                    // WSD/IPP: we have no port-focused read here
                    return (null, "");
                }
            }
            catch
            {
                // The exception detail is dropped, and only the "ex" marker shows in the
                // diagnostic.
                return (null, "Diag=[ex]");
            }
        }

        /// <summary>
        /// Lazily yields every printer key under the Print\Printers registry branch, reading the
        /// 64-bit view and then the 32-bit view.
        /// </summary>
        private static IEnumerable<(string Name, string Port, string Driver)> EnumerateInstalledPrinters()
        {
            // Names are deduplicated with case ignored. A printer present in both views is
            // reported once, with values from the 64-bit view because that view is read first.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var printersKey = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers"))
                {
                    if (printersKey == null) continue;
                    foreach (var printerName in printersKey.GetSubKeyNames())
                    {
                        if (!seen.Add(printerName)) continue;
                        using (var k = printersKey.OpenSubKey(printerName))
                        {
                            // Port falls back from Port to PortName and then to an empty string.
                            // Driver falls back across three value names and may be null.
                            var port = (k?.GetValue("Port") ?? k?.GetValue("PortName"))?.ToString() ?? "";
                            var driver = (k?.GetValue("Printer Driver") ?? k?.GetValue("PrinterDriver") ?? k?.GetValue("DriverName"))?.ToString();
                            yield return (printerName, port, driver);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lazily lists the present devices whose instance ID begins with USBPRINT\, WSDPRINT\ or
        /// LPTENUM\, paired with a readable description.
        /// </summary>
        private static IEnumerable<(string DeviceId, string DevDesc)> EnumeratePresentPrinterPnP()
        {
            // DIGCF_ALLCLASSES with DIGCF_PRESENT returns every connected device of any class. The
            // prefix test below then narrows the set.
            var hDevInfo = SetupApi.SetupDiGetClassDevs(
                IntPtr.Zero, null, IntPtr.Zero,
                SetupApi.DIGCF_PRESENT | SetupApi.DIGCF_ALLCLASSES);

            // SetupDiGetClassDevs signals failure with INVALID_HANDLE_VALUE (-1), so both that
            // value and zero end the sequence with nothing yielded.
            if (hDevInfo == IntPtr.Zero || hDevInfo.ToInt64() == -1)
                yield break;

            try
            {
                // cbSize must be set before the enumeration call, or SetupAPI rejects the
                // structure.
                var da = new SetupApi.SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SetupApi.SP_DEVINFO_DATA>() };
                // Enumeration stops at the first index for which SetupDiEnumDeviceInfo returns
                // false, which is normally the point where no more devices remain.
                for (uint i = 0; SetupApi.SetupDiEnumDeviceInfo(hDevInfo, i, ref da); i++)
                {
                    var sb = new StringBuilder(512);
                    // An instance ID longer than the 512-character buffer makes this call fail,
                    // and that device is skipped.
                    if (SetupApi.SetupDiGetDeviceInstanceId(hDevInfo, ref da, sb, sb.Capacity, out int _))
                    {
                        var id = sb.ToString();

                        bool looksPrinterish =
                            id.StartsWith(@"USBPRINT\", StringComparison.OrdinalIgnoreCase) ||
                            id.StartsWith(@"WSDPRINT\", StringComparison.OrdinalIgnoreCase) ||
                            id.StartsWith(@"LPTENUM\", StringComparison.OrdinalIgnoreCase);

                        if (!looksPrinterish) continue;

                        // The friendly name is preferred, with the device description as fallback,
                        // so desc can still be null when neither is set.
                        var desc =
                            SetupApi.GetDevicePropertyString(hDevInfo, ref da, SetupApi.SPDRP_FRIENDLYNAME)
                            ?? SetupApi.GetDevicePropertyString(hDevInfo, ref da, SetupApi.SPDRP_DEVICEDESC);

                        yield return (id, desc);
                    }
                }
            }
            finally
            {
                // Because this is an iterator, the list is destroyed when enumeration finishes or
                // the caller disposes the enumerator, for example by leaving a foreach early.
                SetupApi.SetupDiDestroyDeviceInfoList(hDevInfo);
            }
        }

        private static void DumpUsbPrintInterfaces()
        {
            // Scan only the USB Print GUID
            var items = SetupApi.EnumeratePresentUsbPrintInterfaces().ToList();
            if (items.Count == 0)
            {

                return;
            }

            foreach (var it in items)
            {
            }
        }


        // ====== 0) Dump the Port Monitor of the target port (shown behind the scenes) ======
        private static string DumpPortMonitorFor(string portName)
        {
            // Returns the name of the first port monitor that has a Ports subkey for this port.
            // The 64-bit view is searched first, and null is returned when no monitor has one.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey root = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors"))
                {
                    if (root == null) continue;

                    foreach (var monName in root.GetSubKeyNames())
                    {
                        using (RegistryKey pk = root.OpenSubKey(monName + @"\Ports\" + portName))
                        {
                            if (pk == null) continue;

                            foreach (var valueName in pk.GetValueNames())
                            {
                                object v = pk.GetValue(valueName);
                                if (v == null) continue;

                                // Show the value according to its registry type
                                string text;

                                if (v is byte[] bytes)
                                {
                                    text = $"(REG_BINARY, {bytes.Length} bytes) {BitConverter.ToString(bytes)}";
                                }
                                else if (v is string s)
                                {
                                    text = "(REG_SZ) \"" + s + "\"";
                                }
                                else if (v is string[] arr)
                                {
                                    text = "(REG_MULTI_SZ) [\"" + string.Join("\", \"", arr) + "\"]";
                                }
                                else if (v is int dword)
                                {
                                    text = $"(REG_DWORD) 0x{dword:X8} ({dword})";
                                }
                                else
                                {
                                    text = $"{v.GetType().Name}: {v}";
                                }
                            }

                            // The search stops at the first monitor that has the port, so later
                            // monitors and the 32-bit view are not consulted.
                            return monName;
                        }
                    }
                }
            }
            return null;
        }


        // ====== A) Get VID/PID from the Port Monitor (supports MULTI_SZ + raw binary) — return "all of them" ======
        private static string TryGetBestUsbIdFromMonitors(string portName, out string sourceName, out List<string> allCandidates)
        {
            // sourceName stays empty and the return value is null when no value looks like a USB
            // device ID.
            sourceName = "";
            var collected = new List<string>();
            // Each candidate keeps its value name, the raw string, a total score and the parsed
            // IDs. The highest score wins.
            var cands = new List<(string valueName, string idStr, int score, string vid, string pid)>();

            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var monitorsKey = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors"))
                {
                    if (monitorsKey == null) continue;

                    foreach (var monitorName in monitorsKey.GetSubKeyNames())
                    {
                        using (var portKey = monitorsKey.OpenSubKey(monitorName + @"\Ports\" + portName))
                        {
                            if (portKey == null) continue;

                            foreach (var valueName in portKey.GetValueNames())
                            {
                                var val = portKey.GetValue(valueName);

                                // REG_SZ
                                if (val is string s) { AddIfLocal(s, valueName); continue; }

                                // REG_MULTI_SZ
                                if (val is string[] arr)
                                {
                                    foreach (var item in arr) AddIfLocal(item, valueName);
                                    continue;
                                }

                                // REG_BINARY (UTF-16LE / UTF-8 / ASCII)
                                if (val is byte[] bytes)
                                {
                                    // Binary data is decoded three ways, and each decoding that
                                    // passes the USB filter is added. One value can therefore add
                                    // up to three candidates, and the best-scoring decoding wins.
                                    foreach (var enc in new[] { Encoding.Unicode, Encoding.UTF8, Encoding.ASCII })
                                    {
                                        try
                                        {
                                            var str = enc.GetString(bytes).TrimEnd('\0');
                                            AddIfLocal(str, valueName);
                                        }
                                        catch { }
                                    }
                                    continue;
                                }
                            }
                        }
                    }
                }
            }

            // Even with no candidates, allCandidates is assigned, to an empty list, so callers
            // never see it null.
            if (cands.Count == 0)
            {
                allCandidates = collected;
                return null;
            }

            // Ties on score go to the longer string. Example: "Device ID" holding
            // "USBPRINT\...&MI_00" scores 300+400+50=750, and one holding "USB\VID_..." scores
            // 300+0=300, so the first wins.
            var best = cands
                .OrderByDescending(c => c.score)
                .ThenByDescending(c => c.idStr.Length)
                .First();

            // This local function is declared after its first use but writes into cands and
            // collected. It is called from the loops above, before the ranking runs.
            void AddIfLocal(string str, string valueName)
            {
                if (string.IsNullOrWhiteSpace(str)) return;

                // Take only those that "look like USB PnP"
                if (str.IndexOf(@"USBPRINT\", StringComparison.OrdinalIgnoreCase) < 0 &&
                    str.IndexOf(@"USB\VID_", StringComparison.OrdinalIgnoreCase) < 0 &&
                    str.IndexOf(@"USB#VID_", StringComparison.OrdinalIgnoreCase) < 0)
                    return;

                var (vid, pid) = SetupApi.TryParseVidPid(str);
                // The total score is the sum of three parts: the value name, markers in the
                // string, and a penalty for the listed hub vendor IDs.
                int score = ScoreValueName(valueName)
                          + ScoreValueString(str)
                          + ScoreVidPid(vid, pid);

                // Keep every one
                cands.Add((valueName, str, score, vid, pid));

                // Pass on as "valueName:rawString"
                collected.Add(valueName + ":" + str);
            }

            // The value name of the winning candidate is reported through sourceName.
            sourceName = best.valueName;
            allCandidates = collected;
            return best.idStr;
        }

        // Score from the ValueName
        private static int ScoreValueName(string name)
        {
            // Matching is case-insensitive and substring-based. "Device ID" scores 300, "Device
            // Path" 200, any name containing "parent" 0, and anything else 100.
            string n = name.ToLowerInvariant();
            if (n.Contains("device id") && !n.Contains("parent")) return 300;
            if (n.Contains("device path")) return 200;   // e.g. PrinterCopy
            if (n.Contains("parent")) return 0;        // fake Parent Device (DevThatNeverWas)
            return 100;
        }

        // Score from the content found
        private static int ScoreValueString(string s)
        {
            // A USBPRINT\ marker adds 400 and an &MI_ interface marker adds 50. A string with both
            // scores 450.
            int sc = 0;
            string U = s.ToUpperInvariant();
            if (U.Contains(@"USBPRINT\")) sc += 400;
            if (U.Contains(@"&MI_")) sc += 50; // composite printers often have MI_xx
            return sc;
        }

        // Score from the extracted VID/PID
        private static int ScoreVidPid(string vid, string pid)
        {
            // A missing vendor ID adds nothing. Only the four listed vendor IDs are penalized, by
            // -500, which puts them below any unpenalized candidate.
            if (string.IsNullOrEmpty(vid)) return 0;
            string V = vid.ToUpperInvariant();

            // USB hub / root hub — give a negative score
            if (V == "8087" || V == "05E3" || V == "1A40" || V == "1D6B") return -500;

            // Note: scanner models (SP K230 etc.) are not forced onto a blacklist here
            return 0;
        }

        // ====== B) Take every COM that appears in the Monitor; boundary matching keeps COM11 from matching as COM1 ======
        private static List<string> FindComPortsInMonitor(string portName)
        {
            // The result holds distinct upper-case COM names in the order they are first seen
            // across both registry views.
            var result = new List<string>();
            // The lookarounds require that no letter, digit or underscore sits on either side, and
            // with IgnoreCase they cover lower-case letters too. So "COM11" yields COM11 and never
            // COM1, and "XCOM3" or "COM3A" yield nothing.
            var rx = new Regex(@"(?<![A-Z0-9_])COM([0-9]{1,3})(?![A-Z0-9_])", RegexOptions.IgnoreCase);

            void ScanString(string s)
            {
                foreach (Match m in rx.Matches(s))
                {
                    string com = m.Value.ToUpperInvariant();
                    // Matches are upper-cased before the duplicate check, so "com3" and "COM3"
                    // count as the same port.
                    if (!result.Contains(com)) result.Add(com);
                }
            }

            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var monitorsKey = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors"))
                {
                    if (monitorsKey == null) continue;

                    foreach (var monName in monitorsKey.GetSubKeyNames())
                    {
                        using (var portKey = monitorsKey.OpenSubKey(monName + @"\Ports\" + portName))
                        {
                            if (portKey == null) continue;

                            foreach (var vn in portKey.GetValueNames())
                            {
                                object val = portKey.GetValue(vn);

                                if (val is string s) { ScanString(s); continue; }
                                if (val is string[] arr) { foreach (var it in arr) ScanString(it); continue; }
                                if (val is byte[] bytes)
                                {
                                    foreach (var enc in new[] { Encoding.Unicode, Encoding.UTF8, Encoding.ASCII })
                                    {
                                        try { ScanString(enc.GetString(bytes).TrimEnd('\0')); } catch { }
                                    }
                                    continue;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        // ========= Helpers =========
        private static string GetPrinterPortFromRegistry(string printerName)
        {
            // The value must be a non-empty string to be accepted. Otherwise the 32-bit view is
            // tried, and null is returned if both views fail.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var printerKey = OpenLocalMachineSubKey($@"SYSTEM\CurrentControlSet\Control\Print\Printers\{printerName}", view))
                {
                    var val = printerKey?.GetValue("Port") ?? printerKey?.GetValue("PortName");
                    var s = val as string;
                    if (!string.IsNullOrWhiteSpace(s)) return s;
                }
            }
            return null;
        }

        /// <summary>
        /// ok is true only when a non-blank IPAddress or HostName was found. Protocol defaults to 1
        /// and PortNumber to 9100 when those values are absent or unreadable.
        /// </summary>
        private static (bool ok, string host, int port, int protocol) TryGetTcpSettingsFromRegistry(string portName)
        {
            // HKLM\SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\<PortName>
            // Values: IPAddress/HostName, Protocol(1=RAW,2=LPR), PortNumber (e.g. 9100/515)
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                // The first view that holds the port key decides the result. If its host is blank,
                // the 32-bit view is not checked.
                using (var key = OpenLocalMachineSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\" + portName, view))
                {
                    if (key == null) continue;
                    // A port set up by host name keeps an empty IPAddress, so HostName is read then.
                    var host = key.GetValue("IPAddress") as string;
                    if (string.IsNullOrWhiteSpace(host)) host = key.GetValue("HostName") as string;
                    var protocol = ConvertToInt(key.GetValue("Protocol"), 1);
                    var rawPort = ConvertToInt(key.GetValue("PortNumber"), 9100);
                    return (!string.IsNullOrWhiteSpace(host), host, rawPort, protocol);
                }
            }
            // The port is not registered under the Standard TCP/IP Port monitor in either view.
            return (false, null, 0, 0);
        }

        /// <summary>
        /// Returns null when the key is absent or opening it throws. The caller owns the returned
        /// key and must dispose it.
        /// </summary>
        private static RegistryKey OpenLocalMachineSubKey(string subKeyPath, RegistryView view)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    return baseKey.OpenSubKey(subKeyPath);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// DWORD registry values arrive as int, and string values are parsed with int.TryParse. Any
        /// other type, null or an unparsable string gives defaultValue.
        /// </summary>
        private static int ConvertToInt(object v, int defaultValue)
        {
            try
            {
                if (v == null) return defaultValue;
                if (v is int i) return i;
                if (v is uint ui) return (int)ui;
                var s = v as string;
                if (s != null && int.TryParse(s, out int parsed)) return parsed;
                return defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// True only if the connect completes within timeoutMs and the client reports connected. A
        /// timeout returns false, and a refused or unresolvable connect throws out of Wait and is
        /// caught as false.
        /// </summary>
        private static bool CanConnectTcp(string host, int port, int timeoutMs = 700)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    // On timeout the pending connect is not awaited further. Disposing the client
                    // at the end of the using block closes the socket.
                    var ok = client.ConnectAsync(host, port).Wait(timeoutMs);
                    if (!ok) return false;
                    return client.Connected;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lists the names of every enum member whose bits overlap the value, joined with "|".
        /// Example: with members A=1 and B=4, a value of 5 gives "A|B".
        /// </summary>
        private static string FlagsToString<T>(T value) where T : Enum
        {
            // A zero-valued member can never match, so a value with no defined bits set produces
            // "0".
            ulong v = Convert.ToUInt64(value);
            var list = ((T[])Enum.GetValues(typeof(T)))
                .Where(f => (Convert.ToUInt64(f) & v) != 0)
                .Select(f => f.ToString());
            return list.Any() ? string.Join("|", list) : "0";
        }
    }
}

/*
 * Finds present Windows devices through the SetupDi API, mainly USB printers. Each search opens a
 * device information set with SetupDiGetClassDevs and walks it by index until the enumeration call
 * returns false. For each device it reads instance IDs and registry properties, and a finally
 * block destroys the set. EnumeratePresentUsbPrintInterfaces lists printer interfaces with their
 * device paths. IsUsbPrinterInterfacePresentByVidPid and IsAnyPresentDeviceWithVidPid match a
 * vendor/product pair as substrings, TryParseVidPid extracts that pair from an ID, and
 * FindUsbPrintPnpByPort locates the USBPRINT device bound to a port name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

internal static class SetupApi
{
    #region Constants

    /// <summary>
    /// Flags for SetupDiGetClassDevs: PRESENT limits the set to devices currently attached,
    /// ALLCLASSES drops the class filter, and DEVICEINTERFACE makes the GUID an interface class
    /// rather than a setup class.
    /// </summary>
    public const uint DIGCF_PRESENT = 0x00000002;
    public const uint DIGCF_ALLCLASSES = 0x00000004;
    public const uint DIGCF_DEVICEINTERFACE = 0x00000010;

    /// <summary>
    /// Property codes for SetupDiGetDeviceRegistryProperty. HARDWAREID is read as a multi-string
    /// list; the other two are read as single strings.
    /// </summary>
    public const uint SPDRP_DEVICEDESC = 0x00000000;
    public const uint SPDRP_HARDWAREID = 0x00000001;
    public const uint SPDRP_FRIENDLYNAME = 0x0000000C;

    public static readonly System.Guid GUID_DEVINTERFACE_USBPRINT =
        new System.Guid("28D78FAD-5A12-11D1-AE5B-0000F803A8C2");

    #endregion

    #region P/Invoke

    /// <summary>
    /// This overload takes the GUID as an IntPtr so that IntPtr.Zero can be passed together with
    /// DIGCF_ALLCLASSES; the ref overload below is for one specific class.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true)]
    public static extern System.IntPtr SetupDiGetClassDevs(
        System.IntPtr ClassGuid, string Enumerator, System.IntPtr hwndParent, uint Flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    public static extern System.IntPtr SetupDiGetClassDevs(
        ref System.Guid ClassGuid, string Enumerator, System.IntPtr hwndParent, uint Flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    public static extern bool SetupDiEnumDeviceInfo(
        System.IntPtr DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true)]
    public static extern bool SetupDiEnumDeviceInterfaces(
        System.IntPtr DeviceInfoSet,
        System.IntPtr DeviceInfoData,
        ref System.Guid InterfaceClassGuid,
        uint MemberIndex,
        ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool SetupDiGetDeviceInterfaceDetail(
        System.IntPtr DeviceInfoSet,
        ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
        System.IntPtr DeviceInterfaceDetailData,
        int DeviceInterfaceDetailDataSize,
        out int RequiredSize,
        ref SP_DEVINFO_DATA DeviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool SetupDiGetDeviceInstanceId(
        System.IntPtr DeviceInfoSet,
        ref SP_DEVINFO_DATA DeviceInfoData,
        System.Text.StringBuilder DeviceInstanceId,
        int DeviceInstanceIdSize,
        out int RequiredSize);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool SetupDiGetDeviceRegistryProperty(
        System.IntPtr DeviceInfoSet,
        ref SP_DEVINFO_DATA DeviceInfoData,
        uint Property,
        out uint PropertyRegDataType,
        byte[] PropertyBuffer,
        uint PropertyBufferSize,
        out uint RequiredSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    public static extern bool SetupDiDestroyDeviceInfoList(System.IntPtr DeviceInfoSet);

    #endregion

    #region Helpers

    /// <summary>
    /// Получает строковое свойство устройства (Multibyte → строка)
    /// </summary>
    public static string GetDevicePropertyString(System.IntPtr set, ref SP_DEVINFO_DATA data, uint property)
    {
        // Uses a fixed 4096-byte buffer; a property larger than that makes the call fail, and the
        // method returns null. reqSize counts bytes including the two-byte terminator, so "ABC"
        // gives 8 and 6 bytes are decoded. A value of 2 or less is an empty string, which is
        // returned as null.
        const int bufSize = 4096;
        byte[] buf = new byte[bufSize];
        if (SetupDiGetDeviceRegistryProperty(set, ref data, property, out _, buf, bufSize, out var reqSize))
        {
            if (reqSize <= 2) return null;
            return System.Text.Encoding.Unicode.GetString(buf, 0, (int)(reqSize - 2)); // без \0\0
        }
        return null;
    }

    /// <summary>
    /// Для multi-sz свойств (например, Hardware IDs)
    /// </summary>
    public static string[] GetDevicePropertyMultiSz(System.IntPtr set, ref SP_DEVINFO_DATA data, uint property)
    {
        const int bufSize = 4096;
        byte[] buf = new byte[bufSize];
        if (SetupDiGetDeviceRegistryProperty(set, ref data, property, out _, buf, bufSize, out var reqSize))
        {
            // All reqSize bytes are decoded, the trailing terminators are trimmed, and the rest is
            // split at each embedded null; for example, A\0B\0\0 becomes [A, B]. Null is returned
            // when the call fails, including when the list exceeds the buffer.
            var all = System.Text.Encoding.Unicode.GetString(buf, 0, (int)reqSize).TrimEnd('\0');
            return all.Split(new[] { '\0' }, System.StringSplitOptions.RemoveEmptyEntries);
        }
        return null;
    }

    /// <summary>
    /// A lazy iterator: the device set stays open until the caller finishes enumerating or disposes
    /// the enumerator, and then the finally block destroys it. Interfaces whose detail data or
    /// instance ID cannot be read are skipped without notice.
    /// </summary>
    public static IEnumerable<(string DevicePath, string InstanceId)> EnumeratePresentUsbPrintInterfaces()
    {
        var devGuid = GUID_DEVINTERFACE_USBPRINT;
        IntPtr h = SetupDiGetClassDevs(ref devGuid, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
        // SetupDiGetClassDevs reports failure as INVALID_HANDLE_VALUE (-1); zero is also treated
        // as failure.
        if (h == IntPtr.Zero || h.ToInt64() == -1)
            yield break;

        try
        {
            var ifData = new SP_DEVICE_INTERFACE_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>() };
            uint idx = 0;
            // idx++ passes the current index and then advances it. The loop ends when the call
            // returns false after the last interface. ifData is reused, and its cbSize stays set.
            while (SetupDiEnumDeviceInterfaces(h, IntPtr.Zero, ref devGuid, idx++, ref ifData))
            {
                var data = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };
                // size probe
                SetupDiGetDeviceInterfaceDetail(h, ref ifData, IntPtr.Zero, 0, out var needed, ref data);

                // The probe call fails by design and only fills needed, the byte size of the
                // detail structure plus its device path. The cbSize written next is the fixed size
                // of the structure, not the size of this buffer: 8 on 64-bit and 6 on 32-bit.
                IntPtr detail = Marshal.AllocHGlobal(needed);
                try
                {
                    // cbSize первых 4 байт — размер структуры SP_DEVICE_INTERFACE_DETAIL_DATA на x64 = 8
                    Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                    // Besides the detail buffer, this call fills data, whose device is then used
                    // to read the instance ID.
                    if (SetupDiGetDeviceInterfaceDetail(h, ref ifData, detail, needed, out _, ref data))
                    {
                        // DevicePath — начиная с offset 4 (сразу после cbSize)
                        var devicePath = Marshal.PtrToStringUni(detail + 4) ?? string.Empty;
                        // The instance ID has a capacity of 512 characters; a longer ID makes the
                        // call fail, and the interface is not yielded.
                        var sb = new StringBuilder(512);
                        if (SetupDiGetDeviceInstanceId(h, ref data, sb, sb.Capacity, out _))
                            yield return (devicePath, sb.ToString());
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(detail);
                }
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(h);
        }
    }

    /// <summary>
    /// Возвращает пару (vid, pid) в верхнем регистре, если нашёл «VID_XXXX» и «PID_YYYY» в instance id/hardware id
    /// </summary>
    public static (string vid, string pid) TryParseVidPid(string s)
    {
        // Takes the first occurrence of each marker and the four characters after it, but only
        // when all four exist, so either part can be null on its own. For example,
        // "usb\vid_1a2b&pid_3c4d\5" gives ("1A2B", "3C4D"). The characters are not checked to be
        // hex.
        if (string.IsNullOrEmpty(s)) return (null, null);
        var up = s.ToUpperInvariant();

        string vid = null, pid = null;
        // ищем «VID_XXXX»
        int iVid = up.IndexOf("VID_");
        if (iVid >= 0 && up.Length >= iVid + 8) vid = up.Substring(iVid + 4, 4);

        // ищем «PID_YYYY»
        int iPid = up.IndexOf("PID_");
        if (iPid >= 0 && up.Length >= iPid + 8) pid = up.Substring(iPid + 4, 4);

        return (vid, pid);
    }

    public static bool IsUsbPrinterInterfacePresentByVidPid(string vid, string pid)
    {
        // Если список вообще пуст — принтера нет
        var all = new List<(string DevicePath, string InstanceId)>(EnumeratePresentUsbPrintInterfaces());
        // The list is materialized first, so the device set is destroyed before matching begins.
        // No interfaces means false, even when the VID or PID is missing.
        if (all.Count == 0) return false;

        // Если VID/PID неизвестны — считаем, что «некий USBPRINT» есть (fallback-режим)
        if (string.IsNullOrEmpty(vid) || string.IsNullOrEmpty(pid))
            return true;

        // Matching is a case-insensitive substring test; for example, vid "1a2b" becomes VID_1A2B.
        // Both markers must appear in the same instance ID, in any order.
        string nVid = "VID_" + vid.ToUpperInvariant();
        string nPid = "PID_" + pid.ToUpperInvariant();

        // VID и PID обязательны оба: у USBPRINT нет иных признаков, это стабильный признак.
        foreach (var (_, inst) in all)
        {
            var u = inst.ToUpperInvariant();
            if (u.Contains(nVid) && u.Contains(nPid))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Универсальный запасной вариант: ищем ЛЮБОЙ устройство (не только USBPRINT) с VID/PID в Instance ID или Hardware IDs.
    /// </summary>
    public static bool IsAnyPresentDeviceWithVidPid(string vid, string pid)
    {
        // Without both IDs there is nothing to match, so this returns false, unlike the USBPRINT
        // check, which returns true in that case.
        if (string.IsNullOrEmpty(vid) || string.IsNullOrEmpty(pid)) return false;

        string nVid = "VID_" + vid.ToUpperInvariant();
        string nPid = "PID_" + pid.ToUpperInvariant();

        // Passing IntPtr.Zero as the class together with DIGCF_ALLCLASSES yields every present
        // device of every class.
        IntPtr h = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
        if (h == IntPtr.Zero || h.ToInt64() == -1) return false;

        try
        {
            var data = new SetupApi.SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SetupApi.SP_DEVINFO_DATA>() };
            // data is reused for each index, and the cbSize set once stays valid. The loop stops
            // when SetupDiEnumDeviceInfo returns false past the last device. The first match
            // returns at once, and the finally block still destroys the set.
            for (uint i = 0; SetupApi.SetupDiEnumDeviceInfo(h, i, ref data); i++)
            {
                // 1) Instance ID
                var sb = new StringBuilder(512);
                // Hardware IDs are consulted only when this read succeeds; a device whose instance
                // ID cannot be read is skipped entirely.
                if (SetupApi.SetupDiGetDeviceInstanceId(h, ref data, sb, sb.Capacity, out _))
                {
                    string inst = sb.ToString().ToUpperInvariant();
                    if (inst.Contains(nVid) && inst.Contains(nPid))
                        return true;

                    // 2) Hardware IDs
                    var hwIds = SetupApi.GetDevicePropertyMultiSz(h, ref data, SetupApi.SPDRP_HARDWAREID) ?? new string[0];
                    foreach (var s in hwIds)
                    {
                        var u = s.ToUpperInvariant();
                        if (u.Contains(nVid) && u.Contains(nPid))
                            return true;
                    }
                }
            }
        }
        finally
        {
            SetupApi.SetupDiDestroyDeviceInfoList(h);
        }
        return false;
    }


    public static (bool found, string deviceId, string friendlyName, bool unknownPrinter)
    FindUsbPrintPnpByPort(string usbPortName)
    {
        // usbPortName must be non-null. For "usb001", an instance ID that contains \USB001 or
        // &USB001, or ends in USB001, matches.
        string target = usbPortName.ToUpperInvariant();

        IntPtr h = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero,
            DIGCF_PRESENT | DIGCF_ALLCLASSES);
        if (h == IntPtr.Zero || h.ToInt64() == -1)
            return (false, null, null, false);

        try
        {
            var data = new SetupApi.SP_DEVINFO_DATA
            {
                cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<SetupApi.SP_DEVINFO_DATA>()
            };

            for (uint i = 0; SetupApi.SetupDiEnumDeviceInfo(h, i, ref data); i++)
            {
                var sb = new System.Text.StringBuilder(512);
                if (!SetupApi.SetupDiGetDeviceInstanceId(h, ref data, sb, sb.Capacity, out _))
                    continue;

                string inst = sb.ToString();
                // Only devices whose instance ID starts with USBPRINT\ are considered, compared
                // ignoring case.
                if (!inst.StartsWith("USBPRINT\\", System.StringComparison.OrdinalIgnoreCase))
                    continue;

                var up = inst.ToUpperInvariant();
                // The first matching device is returned; later devices are not inspected.
                if (up.Contains("\\" + target) || up.Contains("&" + target) || up.EndsWith(target))
                {
                    // The friendly name falls back to the device description, and both can be
                    // null.
                    string friendly = SetupApi.GetDevicePropertyString(h, ref data, SetupApi.SPDRP_FRIENDLYNAME)
                                   ?? SetupApi.GetDevicePropertyString(h, ref data, SetupApi.SPDRP_DEVICEDESC);

                    var hwidsForCheck = SetupApi.GetDevicePropertyMultiSz(h, ref data, SetupApi.SPDRP_HARDWAREID) ?? new string[0];
                    // unknownPrinter is true when any hardware ID equals USBPRINT\UNKNOWNPRINTER
                    // exactly, ignoring case.
                    bool unknownPresent = System.Linq.Enumerable.Any(hwidsForCheck,
                        s => s.Equals(@"USBPRINT\UNKNOWNPRINTER", System.StringComparison.OrdinalIgnoreCase));

                    return (true, inst, friendly, unknownPresent);
                }
            }
        }
        finally
        {
            SetupApi.SetupDiDestroyDeviceInfoList(h);
        }

        // No matching USBPRINT device, or a failed SetupDiGetClassDevs, gives false with null
        // strings.
        return (false, null, null, false);
    }


    #endregion

    #region Structs

    /// <summary>
    /// Native-layout structs: callers set cbSize to Marshal.SizeOf of the struct before each API
    /// call, and the field order must not change.
    /// </summary>
    public struct SP_DEVICE_INTERFACE_DATA
    {
        public uint cbSize;
        public System.Guid InterfaceClassGuid;
        public uint Flags;
        public System.IntPtr Reserved;
    }

    public struct SP_DEVINFO_DATA
    {
        public uint cbSize;
        public System.Guid ClassGuid;
        public uint DevInst;
        public System.IntPtr Reserved;
    }

    #endregion
}

/*
 * Walks the Windows Configuration Manager device tree depth-first from the root node and returns
 * each distinct device instance ID it reads. EnumerateAllDevicesAndReturnList clears the two
 * static sets, locates the root and starts EnumerateDevicesRecursive. That method records each
 * node through AddDeviceId before descending to its child and then to its siblings. The sets are
 * shared by all calls and reset at each start, so they deduplicate only within one enumeration.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Ixnetix.Tools {
    internal class ToolsDevice {
        private const int MAX_DEVICE_ID_LEN = 200;

        private  static HashSet<string> seenDevices = new HashSet<string>();
        private  static HashSet<uint> seenDevInst = new HashSet<uint>();

        private enum CM_LOCATE_DEVNODE {
            NORMAL = 0x00000000,
        }

        private static class CR {
            public const int SUCCESS = 0x00000000;
        }

        [DllImport("Cfgmgr32.dll", CharSet = CharSet.Auto)]
        private static extern int CM_Locate_DevNode(
            out uint pdnDevInst,
            IntPtr pDeviceID,
            CM_LOCATE_DEVNODE ulFlags);

        [DllImport("Cfgmgr32.dll", CharSet = CharSet.Auto)]
        private static extern int CM_Get_Child(out uint pdnDevInst, uint dnDevInst, uint ulFlags);

        [DllImport("Cfgmgr32.dll", CharSet = CharSet.Auto)]
        private static extern int CM_Get_Sibling(out uint pdnDevInst, uint dnDevInst, uint ulFlags);

        [DllImport("Cfgmgr32.dll", CharSet = CharSet.Auto)]
        private static extern int CM_Get_Device_ID(uint dnDevInst,
            StringBuilder buffer,
            int bufferLen,
            uint ulFlags);

        [DllImport("Cfgmgr32.dll", CharSet = CharSet.Auto)]
        private static extern int CM_Get_DevNode_Status(out uint pulStatus,
            out uint pulProblemNumber,
            uint dnDevInst,
            uint ulFlags);

        public static List<String> EnumerateAllDevicesAndReturnList() {
            seenDevices.Clear();
            seenDevInst.Clear();

            // With a null device ID and NORMAL flags, CM_Locate_DevNode returns the root of the
            // device tree; if it fails, the caller gets an empty list.
            int result = CM_Locate_DevNode(out uint rootDevInst, IntPtr.Zero, CM_LOCATE_DEVNODE.NORMAL);
            if (result != CR.SUCCESS) {
                return [];
            }

            List<String> resultList = [];

            EnumerateDevicesRecursive(rootDevInst, ref resultList);

            return resultList;
        }

        private static void EnumerateDevicesRecursive(uint devInst, ref List<String> listString) {
            // Each recursive call also loops over the later siblings of its own node. For siblings
            // A, B and C, the call on A visits B and C, and the call on B reaches C again; this
            // check stops the second visit.
            if (seenDevInst.Contains(devInst)) {
                return;
            }
            seenDevInst.Add(devInst);

            AddDeviceId(devInst, ref listString);

            int result = CM_Get_Child(out uint childDevInst, devInst, 0);
            if (result == CR.SUCCESS) {
                EnumerateDevicesRecursive(childDevInst, ref listString);
            }

            uint siblingDevInst = 0;
            uint currentDevInst = devInst;
            while (CM_Get_Sibling(out siblingDevInst, currentDevInst, 0) == CR.SUCCESS) {
                currentDevInst = siblingDevInst;
                EnumerateDevicesRecursive(siblingDevInst, ref listString);
            }
        }

        private static void AddDeviceId(uint devInst, ref List<String> listString) {
            // IDs are read into a 200-character buffer; if the read fails, the placeholder text is
            // appended and used as the ID.
            var sb = new StringBuilder(MAX_DEVICE_ID_LEN);
            if (CM_Get_Device_ID(devInst, sb, MAX_DEVICE_ID_LEN, 0) != CR.SUCCESS) {
                sb.Append("Unknown Device");
            }

            string deviceId = sb.ToString();
            // Entries are deduplicated by ID text as well as by node handle, so two nodes that
            // report the same string add it only once.
            if (seenDevices.Contains(deviceId)) {
                return;
            }
            seenDevices.Add(deviceId);

            uint status;
            uint problemNumber;
            CM_Get_DevNode_Status(out status, out problemNumber, devInst, 0);

            listString.Add(deviceId);
        }


    }
}

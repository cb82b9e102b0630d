/*
 * Gathers a hardware snapshot for the drive holding a given path. Collect resolves the path's
 * drive root and looks for a USB-attached disk behind that logical drive, using WMI associations
 * and the Configuration Manager device tree. It then adds physical network adapters, the system
 * UUID, computer name and OS version, and returns everything in one dictionary. Adapter lookup
 * tries the StandardCimv2 adapter class first and falls back to Win32_NetworkAdapter. The Read
 * helpers turn missing WMI properties into empty strings, zero or false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

internal static class WindowsDeviceQuery
{
    /// <summary>
    /// Configuration Manager return code for success; each cfgmgr32 result is compared against it,
    /// and any other value ends that lookup.
    /// </summary>
    private const uint CrSuccess = 0;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Locate_DevNodeW(ref uint deviceInstance, string deviceId, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Get_Parent(out uint parentDeviceInstance, uint deviceInstance, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Get_Device_ID_Size(out uint length, uint deviceInstance, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_Device_IDW(uint deviceInstance, StringBuilder buffer, uint bufferLength, uint flags);

    /// <summary>
    /// Throws when the path has no root, e.g. a relative "data\file" for which GetPathRoot yields
    /// an empty string. The "disk" entry is null when no USB drive backs the root, and WMI failures
    /// in the disk or UUID queries propagate to the caller.
    /// </summary>
    internal static Dictionary<string, object> Collect(string targetPath)
    {
        string root = Path.GetPathRoot(targetPath);
        if (string.IsNullOrEmpty(root))
        {
            throw new InvalidOperationException("The target path has no drive root.");
        }

        // Win32_LogicalDisk DeviceID carries no trailing separator, so "E:\" becomes "E:" before
        // it goes into the query.
        string driveId = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return new Dictionary<string, object>
        {
            { "targetPath", targetPath },
            { "driveRoot", root },
            { "disk", FindUsbDisk(driveId) },
            { "adapters", ReadPhysicalAdapters() },
            { "systemUuid", ReadFirstString("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID") },
            { "computerName", Environment.MachineName },
            { "osVersion", Environment.OSVersion.VersionString }
        };
    }

    /// <summary>
    /// Walks logical disk to partition to disk drive and returns details of the first drive that
    /// passes IsUsbStorageDisk, or null. Each using disposes its object even when the method
    /// returns from inside the nested loops.
    /// </summary>
    private static Dictionary<string, object> FindUsbDisk(string driveId)
    {
        // Escaping keeps a quote or backslash in the id from ending or altering the WQL string
        // literal.
        string query = "SELECT * FROM Win32_LogicalDisk WHERE DeviceID='" + EscapeWql(driveId) + "'";
        using (var logical = new ManagementObjectSearcher(query))
        using (ManagementObjectCollection logicalDisks = logical.Get())
        {
            foreach (ManagementObject logicalDisk in logicalDisks)
            using (logicalDisk)
            using (ManagementObjectCollection partitions = logicalDisk.GetRelated("Win32_DiskPartition"))
            {
                foreach (ManagementObject partition in partitions)
                using (partition)
                using (ManagementObjectCollection drives = partition.GetRelated("Win32_DiskDrive"))
                {
                    foreach (ManagementObject drive in drives)
                    using (drive)
                    {
                        string interfaceType = ReadString(drive, "InterfaceType");
                        string pnpDeviceId = ReadString(drive, "PNPDeviceID");
                        // The parent chain is read before the USB test because a drive whose own
                        // interface is not USB can still sit under a USB parent device.
                        List<string> pnpDeviceIds = ReadPnpParentChain(pnpDeviceId);
                        if (!IsUsbStorageDisk(interfaceType, pnpDeviceId, pnpDeviceIds))
                        {
                            continue;
                        }

                        return new Dictionary<string, object>
                        {
                            { "index", ReadInt32(drive, "Index") },
                            { "model", ReadString(drive, "Model") },
                            { "interfaceType", interfaceType },
                            { "mediaType", ReadString(drive, "MediaType") },
                            { "serialNumber", ReadString(drive, "SerialNumber") },
                            { "pnpDeviceId", pnpDeviceId },
                            { "pnpDeviceIds", pnpDeviceIds },
                            { "sizeBytes", ReadUInt64(drive, "Size") }
                        };
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the permanent-address list when it has at least one entry; an exception or an empty
    /// list leads to the legacy query, whose own failures are not caught here.
    /// </summary>
    private static List<Dictionary<string, object>> ReadPhysicalAdapters()
    {
        try
        {
            List<Dictionary<string, object>> permanent = ReadPermanentPhysicalAdapters();
            if (permanent.Count > 0)
            {
                return permanent;
            }
        }
        catch (Exception)
        {
            // Fall back to the legacy CIM class below.
        }
        return ReadLegacyPhysicalAdapters();
    }

    private static List<Dictionary<string, object>> ReadPermanentPhysicalAdapters()
    {
        var result = new List<Dictionary<string, object>>();
        // MSFT_NetAdapter lives in root\StandardCimv2 rather than the default namespace, so an
        // explicit local scope is required.
        var scope = new ManagementScope(@"\\.\root\StandardCimv2");
        var query = new ObjectQuery(
            "SELECT Name, InterfaceDescription, PermanentAddress, Status, InterfaceIndex " +
            "FROM MSFT_NetAdapter WHERE HardwareInterface = TRUE AND PermanentAddress IS NOT NULL");
        using (var searcher = new ManagementObjectSearcher(scope, query))
        using (ManagementObjectCollection adapters = searcher.Get())
        {
            foreach (ManagementObject adapter in adapters)
            using (adapter)
            {
                result.Add(new Dictionary<string, object>
                {
                    { "name", ReadString(adapter, "Name") },
                    { "description", ReadString(adapter, "InterfaceDescription") },
                    { "mac", ReadString(adapter, "PermanentAddress") },
                    { "status", ReadString(adapter, "Status") },
                    { "index", ReadInt32(adapter, "InterfaceIndex") }
                });
            }
        }
        return result;
    }

    private static List<Dictionary<string, object>> ReadLegacyPhysicalAdapters()
    {
        var result = new List<Dictionary<string, object>>();
        using (var searcher = new ManagementObjectSearcher(
            "SELECT Name, NetConnectionID, MACAddress, NetConnectionStatus, InterfaceIndex, PhysicalAdapter " +
            "FROM Win32_NetworkAdapter WHERE MACAddress IS NOT NULL"))
        using (ManagementObjectCollection adapters = searcher.Get())
        {
            foreach (ManagementObject adapter in adapters)
            using (adapter)
            {
                // Filtered in code rather than in the WHERE clause; a missing PhysicalAdapter
                // value reads as false and skips the adapter.
                if (!ReadBoolean(adapter, "PhysicalAdapter"))
                {
                    continue;
                }

                // Only code 2 is mapped to "Up", matching the text status of the newer class; any
                // other code is kept as its number, e.g. 7 becomes "7".
                int status = ReadInt32(adapter, "NetConnectionStatus");
                result.Add(new Dictionary<string, object>
                {
                    { "name", ReadString(adapter, "NetConnectionID") },
                    { "description", ReadString(adapter, "Name") },
                    { "mac", ReadString(adapter, "MACAddress") },
                    { "status", status == 2 ? "Up" : status.ToString() },
                    { "index", ReadInt32(adapter, "InterfaceIndex") }
                });
            }
        }
        return result;
    }

    /// <summary>
    /// True when the drive's own interface or PNP ID names USB, or any ID in the chain starts with
    /// USBSTOR\ or USB\. pnpDeviceId must not be null, which holds here because ReadString returns
    /// empty strings instead.
    /// </summary>
    private static bool IsUsbStorageDisk(string interfaceType, string pnpDeviceId, List<string> pnpDeviceIds)
    {
        if (string.Equals(interfaceType, "USB", StringComparison.OrdinalIgnoreCase) ||
            pnpDeviceId.StartsWith(@"USBSTOR\", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        foreach (string id in pnpDeviceIds)
        {
            if (id.StartsWith(@"USBSTOR\", StringComparison.OrdinalIgnoreCase) ||
                id.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the drive's own PNP instance ID plus its parent chain.
    /// </summary>
    private static List<string> ReadPnpParentChain(string pnpDeviceId)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(pnpDeviceId))
        {
            return result;
        }

        result.Add(pnpDeviceId.Trim());
        uint node = 0;
        // Flags 0 locates the device instance named by the ID; if it cannot be located, only the
        // drive's own trimmed ID is returned.
        if (CM_Locate_DevNodeW(ref node, pnpDeviceId, 0) != CrSuccess)
        {
            return result;
        }

        // Adds at most seven ancestors, so the list holds up to eight IDs. The walk stops on a
        // failed parent lookup, on an empty ID, or on an ID already in the list, which keeps it
        // from repeating at the top of the tree.
        for (int depth = 1; depth < 8; depth++)
        {
            uint parent;
            if (CM_Get_Parent(out parent, node, 0) != CrSuccess)
            {
                break;
            }
            string parentId = ReadDeviceInstanceId(parent);
            if (string.IsNullOrEmpty(parentId) || result.Contains(parentId))
            {
                break;
            }
            result.Add(parentId);
            node = parent;
        }
        return result;
    }

    private static string ReadDeviceInstanceId(uint deviceInstance)
    {
        uint length;
        // The reported size excludes the terminating null, so both the buffer and the length
        // passed are one larger; a 20-character ID gets a 21-character buffer.
        if (CM_Get_Device_ID_Size(out length, deviceInstance, 0) != CrSuccess || length == 0)
        {
            return string.Empty;
        }
        var buffer = new StringBuilder((int)length + 1);
        if (CM_Get_Device_IDW(deviceInstance, buffer, length + 1, 0) != CrSuccess)
        {
            return string.Empty;
        }
        return buffer.ToString().Trim();
    }

    /// <summary>
    /// Reads the property from the first instance only, or returns an empty string when the query
    /// yields no instances.
    /// </summary>
    private static string ReadFirstString(string query, string propertyName)
    {
        using (var searcher = new ManagementObjectSearcher(query))
        using (ManagementObjectCollection instances = searcher.Get())
        {
            foreach (ManagementObject instance in instances)
            using (instance)
            {
                return ReadString(instance, propertyName);
            }
        }
        return string.Empty;
    }

    private static string ReadString(ManagementBaseObject value, string propertyName)
    {
        object item = value[propertyName];
        // A missing property becomes an empty string; any other value is converted to text and
        // trimmed.
        return item == null ? string.Empty : Convert.ToString(item).Trim();
    }

    private static int ReadInt32(ManagementBaseObject value, string propertyName)
    {
        object item = value[propertyName];
        // A missing property reads as 0, so a zero Index or InterfaceIndex cannot be told apart
        // from an absent value.
        return item == null ? 0 : Convert.ToInt32(item);
    }

    private static ulong ReadUInt64(ManagementBaseObject value, string propertyName)
    {
        object item = value[propertyName];
        return item == null ? 0UL : Convert.ToUInt64(item);
    }

    private static bool ReadBoolean(ManagementBaseObject value, string propertyName)
    {
        object item = value[propertyName];
        return item != null && Convert.ToBoolean(item);
    }

    /// <summary>
    /// Backslashes are doubled first so the backslash added before each quote is not doubled again;
    /// O'x\ becomes O\'x\\.
    /// </summary>
    private static string EscapeWql(string value)
    {
        return value.Replace(@"\", @"\\").Replace("'", @"\'");
    }
}

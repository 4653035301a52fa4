/*
 * Finds or creates a FAT32 volume carrying the configured label and copies diagnostic and BIOS
 * update files onto it, either on disk 0, on a USB disk, or inside the EFI System Partition. The
 * constructor chooses which file list to copy from the SMBIOS BIOS characteristics, and the
 * partition size from a BIOS setting read over WMI. FindInstallPartition then records the target
 * in shared fields: HPTOOLSVOLPATH, m_InstallPathVolGuid, m_DriveLetterAssigned, m_GptDiskDetected
 * and m_EspPartitionIndex. CreateInstallPartition and ExecuteInstall both read those fields, so
 * the find step has to run first. Disk changes are made by writing diskpart scripts and running
 * diskpart, format and mountvol as child processes. Progress goes to a log file, and prompts are
 * skipped in silent mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Text;
using System.Globalization;
using System.Reflection;
using System.Xml;
using System.IO;
using System.Runtime.InteropServices;
using System.Management;
using Microsoft.Win32;

namespace Installer
{
    internal partial class InstallPath
    {
        /// <summary>
        /// Failure value of FindFirstVolume. Find_XP and CreateUsbInstallPartition compare it with
        /// the handle's 32-bit value.
        /// </summary>
        public const int INVALID_HANDLE_VALUE = (-1);

        /// <summary>
        /// Root of the target volume as chosen by the Find methods. It is a drive root such as
        /// "E:\" when the volume already has a letter, or a relative "\&lt;label&gt;_tempmount\"
        /// folder when it has none; ExecuteInstall prefixes that folder with the system drive. It
        /// stays empty until a Find method succeeds.
        /// </summary>
        public string HPTOOLSVOLPATH = "";
        string m_VolumeLabel;
        bool m_AssignDriveLetter;
        bool m_UsbInstall;
        /// <summary>
        /// Volume GUID path of the matched volume, taken from the Win32_Volume DeviceID or from the
        /// FindFirstVolume name. MountInstallVolume refuses to mount while it is null.
        /// </summary>
        string m_InstallPathVolGuid;
        /// <summary>
        /// True when the matched volume already has a drive letter. ExecuteInstall then copies
        /// straight to HPTOOLSVOLPATH and never mounts or unmounts anything.
        /// </summary>
        bool m_DriveLetterAssigned;
        bool m_SilentMode;
        /// <summary>
        /// Set by Find_Vista from DetectGPTPartitions. When true, CreateInstallPartition skips the
        /// four-partition limit and FindMainNtfsPartition looks for GPT partition type names.
        /// </summary>
        bool m_GptDiskDetected;
        bool m_EnableEspInstall;
        InstallMode m_InstallMode;
        ulong m_PartitionSize;
        /// <summary>
        /// WMI Index of the EFI System Partition on disk 0, or uint.MaxValue when none was found.
        /// Any other value sends Find_Vista and ExecuteInstall down the ESP path.
        /// </summary>
        uint m_EspPartitionIndex;
        /// <summary>
        /// Selects which file groups InstallFiles copies. The constructor sets it from the USB flag
        /// or from the firmware characteristics.
        /// </summary>
        InstallFileList m_InstallFileList;

        /// <summary>
        /// Null when the log could not be opened; LogFileMessage then does nothing.
        /// </summary>
        StreamWriter m_LogFileHandle;

        /// <summary>
        /// GetBIOSCharacteristics calls this twice. With a null buffer and size 0 it returns the
        /// number of bytes needed, and the second call fills a buffer of that size.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern UInt32 GetSystemFirmwareTable(
            UInt32 FirmwareTableProviderSignature,
            UInt32 FirmwareTableID,
            [Out, Optional]Byte[] pFirmwareTableBuffer,
            UInt32 BufferSize
            );

        /// <summary>
        /// Both mount-point calls expect the path to end in a backslash. MountInstallVolume and
        /// UnmountInstallVolume append one when it is missing.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetVolumeMountPoint(
            string lpszVolumeMountPoint,
            string lpszVolumeName
            );
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DeleteVolumeMountPoint(
            string lpszVolumeMountPoint
            );
        /// <summary>
        /// FindNextVolume reuses the handle returned here, and FindVolumeClose must release it on
        /// every exit. Find_XP and CreateUsbInstallPartition close it both on a match and after the
        /// last volume.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr FindFirstVolume(
           [Out] System.Text.StringBuilder lpszVolumeName,
           UInt32 BufferLength
           );
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool FindNextVolume(
            IntPtr FindVolumeHandle,
            [Out] StringBuilder lpszVolumeName,
            UInt32 BufferLength
            );
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool FindVolumeClose(
            IntPtr FindVolumeHandle
            );
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern int GetVolumeInformation(
            [MarshalAs(UnmanagedType.LPStr)]
            string lpRootPathName,
            [Out] StringBuilder lpVolumeNameBuffer,
            int nVolumeNameSize,
            IntPtr lpVolumeSerialNumber,
            IntPtr lpMaximumComponentLength,
            IntPtr lpFileSystemFlags,
            [Out] StringBuilder lpFileSystemNameBuffer,
            int nFileSystemNameSize
            );
        /// <summary>
        /// Fills lpszVolumePathNames with a list of null-terminated mount paths for the volume.
        /// Find_XP reads only the first entry.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetVolumePathNamesForVolumeNameW(
            [MarshalAs(UnmanagedType.LPWStr)]
            string lpszVolumeName,
            [MarshalAs(UnmanagedType.LPWStr)]
            string lpszVolumePathNames,
            UInt32 BufferLength,
            ref UInt32 ReturnedLength
            );

        [DllImport("kernel32.dll")]
        internal static extern DriveType GetDriveType(
            [MarshalAs(UnmanagedType.LPStr)]
            string lpRootPathName
            );

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetVolumeLabel(
            string lpRootPathName,
            string lpVolumeName
            );

        /// <summary>
        /// Returns a bit mask of the drive letters in use, with bit 0 for A and bit 1 for B; it
        /// returns 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, BestFitMapping = false, SetLastError=true)]
        internal static extern int GetLogicalDrives();

        /// <summary>
        /// Besides storing its options, the constructor opens the log and reads firmware and WMI to
        /// choose the file list and partition size. GetHPTOOLSPartitionSize may also write the size
        /// to the registry.
        /// </summary>
        public InstallPath(string VolumeLabel, bool AssignDriveLetter, bool UsbInstall, bool SilentMode, InstallMode InstallOption, ulong PartitionSize, bool EnableEspInstall)
        {
            m_VolumeLabel = VolumeLabel;
            m_AssignDriveLetter = AssignDriveLetter;
            m_UsbInstall = UsbInstall;
            m_SilentMode = SilentMode;
            m_DriveLetterAssigned = false;
            m_InstallPathVolGuid = null;
            m_InstallMode = InstallOption;
            m_PartitionSize = PartitionSize;
            m_GptDiskDetected = false;
            m_EnableEspInstall = EnableEspInstall;
            m_EspPartitionIndex = uint.MaxValue;

            // Creating the folder or the log can fail, for example without administrator rights.
            // Any exception only switches logging off; construction carries on.
            try
            {
                Directory.CreateDirectory(@"c:\windows\MellaDor");
                m_LogFileHandle = new StreamWriter(@"c:\windows\MellaDor\Installer.log");
            }
            catch
            {
                m_LogFileHandle = null;
            }

            LogFileMessage("Installer " + Assembly.GetEntryAssembly().GetName().Version);

            // A USB install always copies every file group. A local install starts from the
            // original list and may switch to the 2014 list according to this machine's firmware.
            if (m_UsbInstall)
            {
                m_InstallFileList = InstallFileList.Install_All_Files;
            }
            else
            {
                m_InstallFileList = InstallFileList.Install_Original_FileList;
                ulong BiosCharacteristicsValue = GetBIOSCharacteristics();
                LogFileMessage("BIOS Characteristics: 0x" + Convert.ToString((long)BiosCharacteristicsValue, 16));
                // The 2014 list is chosen when bit 53 of the BIOS characteristics is set and bit
                // 54 is clear, i.e. (x >> 53) & 3 == 1. When the firmware table can't be read the
                // value is 0, so the original list stays.
                if (((BiosCharacteristicsValue >> 53) & 3) == 0x00000001)
                {
                    m_InstallFileList = InstallFileList.Install_2014_FileList;
                }
            }

            LogFileMessage("Install File List: " + m_InstallFileList.ToString());
          
            // A nonzero size passed by the caller wins. Zero means the firmware-based lookup,
            // which also records the chosen size in the registry.
            if (PartitionSize != 0)
            {
                // if someone specifically specified a PartitionSize, use it
                m_PartitionSize = PartitionSize;
            }
            else
            {
                // Get the partition size needed
                m_PartitionSize = GetHPTOOLSPartitionSize();
            }
                

            

            LogFileMessage("Using HP_TOOLS Size " + "0x" + Convert.ToString((long)m_PartitionSize, 16));
        }
        /// <summary>
        /// Each line is flushed at once, so the log holds everything written before a crash or a
        /// forced exit.
        /// </summary>
        public void LogFileMessage(string MessageString)
        {
            if (m_LogFileHandle != null)
            {
                m_LogFileHandle.WriteLine(MessageString);
                m_LogFileHandle.Flush();
            }
        }
        /******************************************************************************
        *   
        *   Function Name   : GetBIOSCharacteristics
        *   Parameters      : none
        *   Return Value    : BIOS Characteristics of the SMBIOS BIOS Information
        *                     structure, 0 if it is not available
        * 
        *******************************************************************************/
        public UInt64 GetBIOSCharacteristics()
        {
            UInt64 result = 0;
            uint Signature = 0;
            UInt32 rc, dataLength = 0;

            //'RSMB
            Signature = 0x52;
            // Builds the 'RSMB' provider signature one byte at a time with R in the top byte,
            // giving 0x52534D42.
            Signature = (Signature << 8) | 0x53;
            Signature = (Signature << 8) | 0x4D;
            Signature = (Signature << 8) | 0x42;
 
            // The first call, with a null buffer, returns the size of the raw SMBIOS table. A
            // result of 0 means the table is not available and the method reports 0.
            rc = GetSystemFirmwareTable(Signature, 0, null, dataLength);

            if (rc == 0) {
                return 0;
            }

            dataLength = rc;
            Byte[] byteTable = new Byte[dataLength];

            rc = GetSystemFirmwareTable(Signature, 0, byteTable, dataLength);

            // If the second call returns a different byte count, the read failed or the size
            // changed; the method then reports 0 rather than parse a partial buffer.
            if (rc != dataLength) {
                return 0;
            }
            
            // Index 8 skips the header that precedes the SMBIOS structures in the raw table. The
            // loop walks structure by structure until it reaches one whose type byte is 0, which
            // is the BIOS Information structure.
            int i = 8;
            while ((i < dataLength) && (byteTable[i] != 0))
            {
                UInt32 len;

                // Byte 1 of each structure holds the length of its formatted area, so jumping by
                // it lands on the structure's string set.
                len = byteTable[i + 1];
                i += (int)len;

                // A string set ends with two zero bytes. The scan stops on the first of them and
                // the += 2 below steps past both. Example: a header at 8 with length 0x12 moves i
                // to 26; if the double zero sits at 40, the next structure starts at 42.
                while (((i + 1) < dataLength) && ((byteTable[i] != 0) || (byteTable[i + 1] != 0)))
                    i++;

                i += 2;
            }
            
            // Running off the end without finding a type-0 structure yields 0, the same result as
            // an unreadable table.
            if (i >= dataLength)
                return 0;

            // Assembles the 64-bit little-endian BIOS Characteristics field stored at offsets 0x0A
            // to 0x11 of the BIOS Information structure. Byte i+17 ends up in the top 8 bits and
            // byte i+10 in the bottom 8.
            result = (((((((((((((((UInt64)(byteTable[i + 17]) << 8) | byteTable[i + 16]) << 8) | byteTable[i + 15]) << 8) | byteTable[i + 14]) << 8) | byteTable[i + 13]) << 8) | byteTable[i + 12]) << 8) | byteTable[i + 11]) << 8) | byteTable[i + 10]);

            return result;
        }

        /// <summary>
        /// Returns the first usable BIOS setting value, trying the System Configuration ID first
        /// and falling back to the PCID setting. It returns true with that value, or false with an
        /// empty string when neither query yields one.
        /// </summary>
        public bool GetPCIDString(out string szPCID)
        {
            string szSCID = string.Empty;
            string szPCIDLocal = string.Empty;
            string szSCIDQuery = string.Empty;
            string szPCIDQuery = string.Empty;

            /*
             *   SCID == System Configuration ID
             * 
             */
            szSCIDQuery = "SELECT Value FROM HP_BIOSSetting WHERE Name = 'System Configuration ID'";
            szPCIDQuery = "SELECT Value FROM HP_BIOSSetting WHERE Name = 'PCID'";

            
            // Any WMI failure, such as the namespace or class not existing, is swallowed here so
            // that the PCID query still runs.
            try
            {
                /* 
                 * try to get an SCID
                 * 
                 */
                ManagementObjectSearcher queryS = new ManagementObjectSearcher(@"root\hp\instrumentedbios", szSCIDQuery);
                foreach (ManagementObject instanceS in queryS.Get())
                {
                    /*
                     *  an SCID exists
                     *  
                     */
                    szSCID = (string)instanceS["Value"];

                    // A value counts only when it is nonempty and does not start with a space. A
                    // blank value is logged and the next instance, if any, is checked. A null
                    // value makes the character index throw, and the catch turns that into the
                    // PCID fallback.
                    if ((szSCID != "") && (szSCID[0] != ' '))
                    {
                        // SCID is valid (not NULL and not space
                        LogFileMessage("WMI Returned System Configuration ID value '" + szSCID + "'");
                        szPCID = szSCID;
                        return true;
                    }
                    else
                    {
                        // Type is valid, but SCID is not valid
                        LogFileMessage("WMI System Configuration ID value is NULL or blank");
                    }
                }

            }
            catch
            {

            }

            /*
             *   SCID was not return, try to get just PCID
             * 
             */
            LogFileMessage("WMI System Configuration ID value not found, looking for PCID value");

            try
            {
                ManagementObjectSearcher queryP = new ManagementObjectSearcher(@"root\hp\instrumentedbios", szPCIDQuery);
                // Applies the same usability test as the SCID loop, and the first usable PCID
                // value is returned.
                foreach (ManagementObject instanceP in queryP.Get())
                {
                    szPCIDLocal = (string)instanceP["Value"];

                    if ((szPCIDLocal != "") && (szPCIDLocal[0] != ' '))
                    {
                        // PCID is valid (not NULL and not space
                        LogFileMessage("WMI Returned PCID value '" + szPCIDLocal + "'");
                        szPCID = szPCIDLocal;
                        return true;
                    }
                    else
                    {
                        LogFileMessage("WMI System PCID value is NULL or blank");
                    }
                }

            }
            catch
            {

            }

            LogFileMessage("WMI SCID, PCID value not found");
            // The out parameter is assigned on every path; here it is empty so callers never see
            // null.
            szPCID = string.Empty;
            return false;

        }

        /****************************************************************************************
        *    
        *   Function Name   : GetHPTOOLSPartitionSize
        *   Parameters      : none
        *   Return Value    : size of the HP_TOOLS partition in bytes
        *
        *****************************************************************************************/
        public UInt64 GetHPTOOLSPartitionSize()
        {
            string szPCID = null;
            UInt64 TempPartitionSize = 0;
            UInt64 PART_SIZE_2GB = (2UL * 1024 * 1024 * 1024);
            // Byte sizes for codes 0 to 3: 100 MiB, 2 GiB, 5 GiB and 10 GiB. The trailing 0 is
            // never selected because codes above 3 are rejected below.
            UInt64[] PartitionTable = { (100UL * 1048576), (2048UL * 1048576), (5120UL * 1048576), (10240UL * 1048576), 0 };
            // The 2 GiB default is kept when there is no PCID value, when its version is unknown,
            // when the code is above 3, or when parsing throws.
            TempPartitionSize = PART_SIZE_2GB;  // default size

            /*
             *   Use the PCID value to determine the partition size
             * 
             */

            if (GetPCIDString(out szPCID))
            {
                UInt16 PCIDVersion;
                UInt32 HpToolsSizeValue;

                try
                {
                    // The first four characters are parsed as a hex version, and only the 0xA0xx
                    // and 0xA1xx layouts are understood. For a value starting "A1000032", the
                    // version is 0xA100; characters 6 and 7, "32", give 0x32 & 0x0F = 2, which
                    // selects 5120 MiB.
                    PCIDVersion = Convert.ToUInt16(szPCID.Substring(0, 4), 16);
                    if (((PCIDVersion & 0xFF00) == 0xA000) || ((PCIDVersion & 0xFF00) == 0xA100))
                    {
                        HpToolsSizeValue = Convert.ToUInt32(szPCID.Substring(6, 2), 16) & 0x0F;

                        LogFileMessage("PCID HPToolsSizeValue: " + HpToolsSizeValue.ToString());
                        
                        if (HpToolsSizeValue > 3)
                        {
                            LogFileMessage("Unknown HPTools Size Value, using default.");
                        }
                        else
                        {
                            TempPartitionSize = PartitionTable[HpToolsSizeValue];
                        }
                    }
                    else
                    {
                        LogFileMessage("Unknown PCID Version -- Create default HP_TOOLS partition size.");
                    }
                }
                catch
                {
                    LogFileMessage("Unable to process SCID/PCID Value");
                }

            }

            // CreateSubKey opens the policy key under HKLM, creating it if needed, and can return
            // null or throw without write access. The size is stored in MiB, so the 2 GiB default
            // is written as 2048.
            RegistryKey HPTools = Registry.LocalMachine.CreateSubKey(@"Software\Policies\MellaDor\hpDrvMntSvc");

            if (HPTools != null)
            {
                HPTools.SetValue("HpToolsSize", (TempPartitionSize / (1024 * 1024)), RegistryValueKind.DWord);
                HPTools.Close();
            }

            return TempPartitionSize;
        }

        /***********************************
         * FindInstallPartition
         */
        public bool FindInstallPartition()
        {
            bool rVal = false;
            LogFileMessage("Searching for " + m_VolumeLabel + " partitions. ");

            // A major version above 5 means Vista or later, which offers the Win32_Volume WMI
            // class. Older systems walk the volumes through kernel32 instead.
            if (System.Environment.OSVersion.Version.Major > 5)
            {
                rVal = Find_Vista();
            }
            else
            {
                rVal = Find_XP();
            }

            return rVal;
        }
        /***********************************
        * Find_Vista
        */
        bool Find_Vista()
        {
            // GPT detection runs first, and its two results stay in fields for
            // CreateInstallPartition, FindMainNtfsPartition and ExecuteInstall.
            m_GptDiskDetected = DetectGPTPartitions(out m_EspPartitionIndex);

            // For a local install with ESP use enabled and a system partition present, the ESP
            // becomes the target without any volume search. ExecuteInstall later mounts it with
            // mountvol at a free letter and does not use this path value.
            if (!m_UsbInstall && m_GptDiskDetected && m_EnableEspInstall && m_EspPartitionIndex != uint.MaxValue)
            {
                // We found an EFI System partition
                LogFileMessage("ESP Partition Available.");
                HPTOOLSVOLPATH = @"\ESP_tempmount\";
                m_DriveLetterAssigned = false;
                return true;
            }

            PropertyDataCollection props;
            string VolumeLabel = null;
            string DriveLetter = null;

            try
            {
                ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("Select * from Win32_Volume");
                ManagementObjectCollection collection = moSearcher.Get();

                foreach (ManagementObject Volume in collection)
                {
                    props = Volume.Properties;
                    if (props["Label"].Value != null)
                        LogFileMessage("Partition: " + props["Label"].Value.ToString());

                    // WMI may report no label or no drive letter. Both are kept as null strings so
                    // the comparisons below don't throw.
                    VolumeLabel = (props["Label"].Value == null) ? null : props["Label"].Value.ToString();
                    DriveLetter = (props["DriveLetter"].Value == null) ? null : props["DriveLetter"].Value.ToString();

                    // The label comparison ignores case. The first volume that matches both the
                    // label and the expected drive type wins: Removable for a USB install, Fixed
                    // otherwise.
                    if (VolumeLabel != null && VolumeLabel.Equals(m_VolumeLabel, StringComparison.CurrentCultureIgnoreCase))
                    {
                        //
                        // On Vista, the USB key has to be a synthetic FDD.  We'll just look for Removable media
                        //
                        if ((m_UsbInstall && Convert.ToInt32(props["DriveType"].Value) == (int)DriveType.Removable) || ((!m_UsbInstall && (Convert.ToInt32(props["DriveType"].Value) == (int)DriveType.Fixed))))
                        {
                            //
                            // check for the possibility that there is no drive letter assigned.  If that is
                            // the case we can just use a non-standard location to do the installation
                            //
                            if (DriveLetter == null)
                            {
                                // With no letter, the path is relative. ExecuteInstall prefixes it
                                // with the system drive and mounts the volume there through the
                                // DeviceID stored next.
                                HPTOOLSVOLPATH = @"\" + m_VolumeLabel + @"_tempmount\";
                                LogFileMessage("Partition: " + props["Label"].Value.ToString() + " - no Drive Letter");
                                m_InstallPathVolGuid = Volume.Properties["DeviceID"].Value.ToString();
                                m_DriveLetterAssigned = false;
                                return true;
                            }
                            //
                            // Use the drive letter that was specified
                            //
                            else if (DriveLetter != null)
                            {
                                // DriveLetter looks like "E:", so the path becomes "E:\".
                                HPTOOLSVOLPATH = DriveLetter + @"\";
                                LogFileMessage("Partition: " + props["Label"].Value.ToString() + " - Drive Letter");
                                m_InstallPathVolGuid = Volume.Properties["DeviceID"].Value.ToString();
                                m_DriveLetterAssigned = true;
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any WMI error is shown to the user (silent mode suppresses it), and the search
                // counts as not found.
                MessageDisplay("Exception: " + e.Message, MessageBoxButtons.OK);
            }

            return false;
        }
        /***********************************
        * Find_XP
        *   Windows before Vista has no Win32_Volume class: walk the volumes through kernel32
        */
        bool Find_XP()
        {
            // Each StringBuilder has a fixed capacity equal to the length passed to the API that
            // fills it, so the API can't write past the buffer.
            int ArraySize = 1024;
            int VolumeNameSize = 64;
            int FileSystemNameSize = 64;
            StringBuilder VolumeName = new StringBuilder(ArraySize, ArraySize);
            StringBuilder VolumeLabel = new StringBuilder(VolumeNameSize, VolumeNameSize);
            StringBuilder FileSystemName = new StringBuilder(FileSystemNameSize, FileSystemNameSize);
            string VolumePathNames = new string('\0', ArraySize);
            UInt32 ReturnedLength = 0;
            DriveType Type;
            IntPtr FindHandle;

            FindHandle = FindFirstVolume(VolumeName, (uint)ArraySize);
            if (FindHandle.ToInt32() == INVALID_HANDLE_VALUE)
            {
                return false;
            }

            do
            {
                // Volumes whose information can't be read are skipped and the enumeration
                // continues.
                if (GetVolumeInformation(VolumeName.ToString(), VolumeLabel, VolumeNameSize, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, FileSystemName, FileSystemNameSize) != 0)
                {
                    LogFileMessage("Partition: " + VolumeLabel.ToString());
                    Type = GetDriveType(VolumeName.ToString());

                    // Uses the same rule as Find_Vista: a case-insensitive label match plus
                    // Removable for USB or Fixed for a local install.
                    if (VolumeLabel.ToString().Equals(m_VolumeLabel, StringComparison.CurrentCultureIgnoreCase) &&
                        ((m_UsbInstall && Type == DriveType.Removable) || (!m_UsbInstall && Type == DriveType.Fixed)))
                    {
                        m_InstallPathVolGuid = VolumeName.ToString();

                        // A nonempty path list means the volume is already reachable. The text up
                        // to the first null, for example "E:\", becomes the path. An empty list
                        // falls back to the temporary folder path, which ExecuteInstall mounts.
                        if (GetVolumePathNamesForVolumeNameW(m_InstallPathVolGuid, VolumePathNames, (uint)ArraySize, ref ReturnedLength) && VolumePathNames[0] != '\0')
                        {
                            HPTOOLSVOLPATH = VolumePathNames.Substring(0, VolumePathNames.IndexOf('\0'));
                            LogFileMessage("Partition: " + VolumeLabel.ToString() + " - Drive Letter");
                            m_DriveLetterAssigned = true;
                        }
                        else
                        {
                            HPTOOLSVOLPATH = @"\" + m_VolumeLabel + @"_tempmount\";
                            LogFileMessage("Partition: " + VolumeLabel.ToString() + " - no Drive Letter");
                            m_DriveLetterAssigned = false;
                        }

                        FindVolumeClose(FindHandle);
                        return true;
                    }
                }
            }
            while (FindNextVolume(FindHandle, VolumeName, (uint)ArraySize));

            FindVolumeClose(FindHandle);
            return false;
        }

        /// <summary>
        /// Only disk 0 is examined. The disk counts as GPT when any partition's WMI Type contains
        /// "GPT:". If several partitions are of type "GPT: System", the last one listed supplies
        /// the ESP index.
        /// </summary>
        bool DetectGPTPartitions(out uint EspPartitionIndex)
        {
            ManagementObjectSearcher DiskParts = new ManagementObjectSearcher("Select * from Win32_DiskPartition Where DiskIndex=0");
            ManagementObjectCollection PartCollection = DiskParts.Get();
            PropertyDataCollection props;
            string PartitionType;
            uint PartitionIndex;
            bool GptDisk = false;

            EspPartitionIndex = uint.MaxValue;   // illegal value -- more than 32 partitions !!

            foreach (ManagementObject Partition in PartCollection)
            {
                props = Partition.Properties;

                PartitionType = props["Type"].Value.ToString();
                PartitionIndex = Convert.ToUInt32(props["Index"].Value);
                LogFileMessage("DetectGPTPartitions: Partition " + Convert.ToString(PartitionIndex + 1) + " is Type " + PartitionType);
                if (PartitionType.Contains("GPT:"))
                {
                    LogFileMessage("DetectGPTPartitions: Found GPT Partition.");
                    GptDisk = true;
                    if ( PartitionType.Contains("GPT: System"))
                    {
                        EspPartitionIndex = PartitionIndex;
                        LogFileMessage("DetectGPTPartitions: Found GPT System Partition at Index " + Convert.ToString(PartitionIndex));
                    }
                } 
            }

            if (!GptDisk)
            {
                LogFileMessage("DetectGPTPartitions: No GPT Partitions found.");
            }

            return GptDisk;
        }

        /// <summary>
        /// Reads m_GptDiskDetected, so FindInstallPartition must run first. A USB install is handed
        /// off to CreateUsbInstallPartition; otherwise a partition of m_PartitionSize is created on
        /// disk 0. The method returns false when the user declines or any step fails.
        /// </summary>
        public bool CreateInstallPartition()
        {
            UInt64 DiskSize = 0;
            UInt32 PartitionCount;
            UInt64 Offset = 0;

            if (m_UsbInstall)
            {
                return CreateUsbInstallPartition();
            }

            ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("Select * from Win32_DiskDrive Where Index=0");
            ManagementObjectCollection collection = moSearcher.Get();
            PropertyDataCollection props;

            foreach (ManagementObject disk in collection)
            {
                props = disk.Properties;

                PartitionCount = Convert.ToUInt32(props["Partitions"].Value);

                LogFileMessage("CreateInstallVolume(): Partition Count " + Convert.ToString(PartitionCount));

                // An MBR disk holds at most four primary partitions, so at four the user is told
                // and nothing is changed. GPT disks skip this check.
                if (!m_GptDiskDetected && PartitionCount >= 4)
                {
                    LocalizedMessageDisplay("strPartitionCountError", MessageBoxButtons.OK);
                    LogFileMessage("Main Drive already has four partitions. Creating " + m_VolumeLabel + " Partitions is not possible");
                    return false;
                }

                // Total size of disk 0 in bytes, used to measure the free space after the last
                // partition. It stays 0 if WMI returns no disk, and then the tail check in
                // GetCreatePartitionOffset cannot pass.
                DiskSize = Convert.ToUInt64(props["Size"].Value);
            }

            //
            // always assume that we will be able to create the partition, even if there isn't space
            // currently, we will try to shrink the volume to make space.
            //

            Offset = GetCreatePartitionOffset(DiskSize);
            // An offset of 0 means no gap is large enough. Before Vista this path offers no
            // shrink, so it fails at once.
            if (Offset == 0)
            {
                if (Environment.OSVersion.Version.Major < 6)
                {
                    LocalizedMessageDisplay("strSpaceErrorXP", MessageBoxButtons.OK);
                    LogFileMessage("No space available for creating " + m_VolumeLabel + " partition.");
                    return false;
                }

                // The user is asked before the main partition is shrunk. In silent mode
                // LocalizedMessageDisplay returns Yes, so the shrink goes ahead without a prompt.
                DialogResult result = LocalizedMessageDisplay("strSpaceError", MessageBoxButtons.YesNo);

                if (result == DialogResult.No)
                    return false;

                if (!ShrinkMainPartition())
                    return false;

                // Offsets are recomputed after the shrink. If there is still no room, creation is
                // abandoned.
                Offset = GetCreatePartitionOffset(DiskSize);
                if (Offset == 0)
                    return false;
            }

            // Create Drive Partition on Disk Zero

            if (!CreateDrivePartition(0, Offset))
                return false;   

            return true;
        }

        /// <summary>
        /// Picks the first disk whose WMI InterfaceType is "USB". An empty disk gets a new
        /// partition through CreateDrivePartition. A disk that already has partitions is not
        /// repartitioned; instead, a removable FAT volume is given the configured label.
        /// </summary>
        public bool CreateUsbInstallPartition()
        {
            Int32 DiskIndex = -1, PartitionCount = -1;
            string InterfaceType;

            ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("Select * from Win32_DiskDrive");
            ManagementObjectCollection collection = moSearcher.Get();
            PropertyDataCollection props;

            foreach (ManagementObject disk in collection)
            {
                props = disk.Properties;

                InterfaceType = props["InterfaceType"].Value.ToString();
                if (InterfaceType.Equals("USB"))
                {
                    DiskIndex = Convert.ToInt32(props["Index"].Value);
                    PartitionCount = Convert.ToInt32(props["Partitions"].Value);
                    break;
                }
            }

            // DiskIndex still at -1 means WMI listed no USB disk.
            if (DiskIndex == -1)
            {
                LocalizedMessageDisplay("strNoUSBDrive", MessageBoxButtons.OK);
                return false;
            }

            if (PartitionCount == 0)
            {
                // 1048576 bytes is a 1 MiB offset.
                if (!CreateDrivePartition((UInt32)DiskIndex, 1048576))
                {
                    return false;
                }
            }
            else
            {
                //
                // find the drive and partition label
                //
                int ArraySize = 1024; // this is just a number I picked kinda out of SWAG to begin with.
                int VolumeNameSize = 64;
                int FileSystemNameSize = 64;
                StringBuilder volumeName = new StringBuilder(ArraySize, ArraySize);
                StringBuilder volumeLabel = new StringBuilder(VolumeNameSize, VolumeNameSize);
                StringBuilder fileSystemName = new StringBuilder(FileSystemNameSize, FileSystemNameSize);
                IntPtr FindHandle;

                FindHandle = FindFirstVolume(volumeName, (uint)ArraySize); // this is our search in the directory tree

                //
                // if this fails we are SOL from the getgo
                //
                if (FindHandle.ToInt32() != INVALID_HANDLE_VALUE)
                {
                    do
                    {
                        if (GetVolumeInformation(volumeName.ToString(), volumeLabel, VolumeNameSize, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, fileSystemName, FileSystemNameSize) != 0)
                        {
                            DriveType type = GetDriveType(volumeName.ToString());
                            // Only FAT and FAT32 volumes on removable drives are candidates; NTFS
                            // and fixed volumes are passed over.
                            if (fileSystemName.ToString() == "FAT" || fileSystemName.ToString() == "FAT32")
                            {
                                if (type == DriveType.Removable)
                                {
                                    // If setting the label fails, the next volume is tried. The
                                    // first success closes the handle and returns true.
                                    if (SetVolumeLabel(volumeName.ToString(), m_VolumeLabel))
                                    {
                                        FindVolumeClose(FindHandle);
                                        return true;
                                    }
                                }
                            }
                        } // else GetVolumeInformation failed 
                    }
                    while (FindNextVolume(FindHandle, volumeName, (uint)ArraySize));

                    FindVolumeClose(FindHandle);
                } /// else FindFirstVolume failed
                // Reached when no volume could be relabelled or the enumeration could not start.
                return false;
            }

            return true;
        }
        // return 0 if space is not available

        UInt64 GetCreatePartitionOffset(UInt64 DiskSize)
        {
            /* Algorithm used:
             * 
             *   1) Query for the partition information 
             *   2) Iterate through the partitions searching for enough space
             *   3) If enough space is not available between the partitions, 
             *      see if there is enough space after the final partition.
             *   
             */


            ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("Select * from Win32_DiskPartition Where DiskIndex=0");
            // Walks the disk-0 partitions and compares each start offset with the end of the
            // partition before it, starting from 0. The first gap of at least m_PartitionSize
            // wins. Example: with 100 MiB needed, a partition ending at 500 MiB followed by one at
            // 600 MiB leaves a 100 MiB gap, so 500 MiB is returned.
            ManagementObjectCollection collection = moSearcher.Get();
            PropertyDataCollection props;
            UInt64 PreviousOffset = 0;
            UInt64 CreatePartitionOffset = 0;
            UInt64 StartingOffset;
            UInt64 Size;


            foreach (ManagementObject Partition in collection)
            {
                props = Partition.Properties;

                StartingOffset = Convert.ToUInt64(props["StartingOffset"].Value);
                Size = Convert.ToUInt64(props["Size"].Value);

                if ((StartingOffset - PreviousOffset) >= m_PartitionSize)
                {
                    CreatePartitionOffset = PreviousOffset;
                    break;
                }

                PreviousOffset = StartingOffset + Size;
            }

            // When no gap fits, the space after the last partition is tried. The PreviousOffset <
            // DiskSize test keeps the unsigned subtraction from wrapping. Example: on a 500 GiB
            // disk whose last partition ends at 497 GiB, a 2 GiB request fits, so 497 GiB is
            // returned.
            if ((CreatePartitionOffset == 0) && (PreviousOffset < DiskSize) && ((DiskSize - PreviousOffset) >= m_PartitionSize))
                CreatePartitionOffset = PreviousOffset;

            return CreatePartitionOffset;

        }

        /// <summary>
        /// Writes diskpart scripts to GUID-named files in the installer folder and runs them in
        /// order, waiting for each. The partition size is given in MiB, so 2 GiB becomes size=2048.
        /// The method returns false as soon as a tool exits with a nonzero code.
        /// </summary>
        bool CreateDrivePartition(UInt32 DiskIndex, UInt64 Offset)
        {
            string strTempFile, strTempMount;
            UInt64 PartitionSizeMB;
            UInt64 OffsetKB;
            Guid guid;

            guid = Guid.NewGuid();
            strTempFile = guid.ToString() + ".tmp";
            strTempMount = @"c:\windows\MellaDor\" + Guid.NewGuid().ToString();
            PartitionSizeMB = m_PartitionSize / (1024 * 1024);
            OffsetKB = Offset / 1024;

            if (System.Environment.OSVersion.Version.Major > 5)
            {
                // Vista or later, we can create a new basic drive
                StreamWriter objCreateDrive = new StreamWriter(@"c:\windows\MellaDor\" + strTempFile);
                // Quotes and line breaks are removed from the label so it cannot end the quoted
                // LABEL value or start a new script line.
                string SafeVolumeLabel = (m_VolumeLabel ?? string.Empty).Replace("\"", "").Replace("\r", "").Replace("\n", "");

                objCreateDrive.WriteLine("Select disk " + DiskIndex.ToString());
                objCreateDrive.WriteLine("Create partition primary size=" + PartitionSizeMB.ToString());

                objCreateDrive.WriteLine("Format FS=FAT32 LABEL=\"" + SafeVolumeLabel + "\" QUICK");
             
                objCreateDrive.WriteLine("exit");
                objCreateDrive.Close();

                Process diskPart = new Process();

                diskPart.EnableRaisingEvents = false;
                diskPart.StartInfo.FileName = "diskpart";
                diskPart.StartInfo.Arguments = "/s c:\\windows\\MellaDor\\" + strTempFile;
                diskPart.Start();
                // WaitForExit keeps the steps strictly sequential, so the exit code is final when
                // it is checked. The script file is deleted only after diskpart reports success.
                diskPart.WaitForExit();

                LogFileMessage("Diskpart (create) returned " + Convert.ToString(diskPart.ExitCode));

                if (diskPart.ExitCode != 0)
                    return false;

                File.Delete(@"c:\windows\MellaDor\" + strTempFile);
            }
            else
            {
                // XP:  We have to create the partition and then format it.

                Directory.CreateDirectory(strTempMount);
                // On the older path the new partition is mounted on a temporary folder, so that
                // format can reach it by path without using a drive letter.
                StreamWriter objMountDrive = new StreamWriter(@"c:\windows\MellaDor\" + strTempFile);
                objMountDrive.WriteLine("Select disk " + DiskIndex.ToString());
                objMountDrive.WriteLine("Create partition primary size=" + PartitionSizeMB.ToString());
                objMountDrive.WriteLine("Assign mount=" + strTempMount);
                objMountDrive.WriteLine("exit");
                objMountDrive.Close();

                Process diskPart = new Process();

                diskPart.EnableRaisingEvents = false;
                diskPart.StartInfo.FileName = "diskpart";
                diskPart.StartInfo.Arguments = "/s c:\\windows\\MellaDor\\" + strTempFile;
                diskPart.Start();
                diskPart.WaitForExit();

                LogFileMessage("Diskpart (create) returned " + Convert.ToString(diskPart.ExitCode));

                if (diskPart.ExitCode != 0)
                    return false;

                File.Delete(@"c:\windows\MellaDor\" + strTempFile);

                Process format = new Process();

                format.EnableRaisingEvents = false;
                format.StartInfo.FileName = "format";
                // /FS:FAT32 sets the file system, /V sets the label, and /y suppresses format's
                // confirmation prompt.
                format.StartInfo.Arguments = strTempMount + " /FS:FAT32 /V:" + m_VolumeLabel + " /y";
                format.Start();
                format.WaitForExit();

                LogFileMessage("Format returned " + Convert.ToString(format.ExitCode));

                if (format.ExitCode != 0)
                    return false;

                StreamWriter objRemountDrive = new StreamWriter(@"c:\windows\MellaDor\" + strTempFile);
                objRemountDrive.WriteLine("Select disk " + DiskIndex.ToString());
                // The third script selects the volume by its temporary mount path and removes that
                // mount. The now-empty folder is then deleted.
                objRemountDrive.WriteLine("Select volume=" + strTempMount);
                objRemountDrive.WriteLine("Remove mount=" + strTempMount);
                objRemountDrive.WriteLine("exit");
                objRemountDrive.Close();

                Process diskPart2 = new Process();

                diskPart2.EnableRaisingEvents = false;
                diskPart2.StartInfo.FileName = "diskpart";
                diskPart2.StartInfo.Arguments = "/s c:\\windows\\MellaDor\\" + strTempFile;
                diskPart2.Start();
                diskPart2.WaitForExit();

                LogFileMessage("Diskpart (remove) returned " + Convert.ToString(diskPart2.ExitCode));

                if (diskPart2.ExitCode != 0)
                    return false;

                File.Delete(@"c:\windows\MellaDor\" + strTempFile);
                Directory.Delete(strTempMount);

            }

            return true;
        }

        bool ShrinkMainPartition()
        {
            string strTempFile;
            // The target is the largest data partition on disk 0, as chosen by
            // FindMainNtfsPartition. A result of -1 means there is nothing to shrink.
            int PartitionIndex = FindMainNtfsPartition();
            Guid guid;

            if (PartitionIndex == -1)
            {
                return false;
            }

            guid = Guid.NewGuid();
            strTempFile = guid.ToString() + ".tmp";

            // Shrink using diskpart
            StreamWriter objShrinkFile;
            // Asks for 8 MiB more than the partition size, so 2048 MiB becomes 2056. Because
            // desired and minimum are equal, diskpart either frees exactly that amount or fails.
            UInt64 ShrinkSizeMB = (m_PartitionSize / (1024 * 1024)) + 8;

            objShrinkFile = new StreamWriter(@"c:\windows\MellaDor\" + strTempFile);
            // Always disk 0, the same disk that GetCreatePartitionOffset and CreateDrivePartition
            // use.
            objShrinkFile.WriteLine("Select disk 0");
            objShrinkFile.WriteLine("Select partition " + PartitionIndex.ToString());
            objShrinkFile.WriteLine("Shrink desired=" + ShrinkSizeMB.ToString() + " minimum=" + ShrinkSizeMB.ToString());
            objShrinkFile.WriteLine("exit");
            objShrinkFile.Close();

            Process diskPart = new Process();

            diskPart.EnableRaisingEvents = false;
            diskPart.StartInfo.FileName = "diskpart";
            diskPart.StartInfo.Arguments = "/s c:\\windows\\MellaDor\\" + strTempFile;
            diskPart.Start();
            diskPart.WaitForExit();

            LogFileMessage("Diskpart (shrink) returned " + Convert.ToString(diskPart.ExitCode));
            if (diskPart.ExitCode != 0)
                return false;

            File.Delete(@"c:\windows\MellaDor\" + strTempFile);

            return true;
        }

        // returns -1 if not found

        int FindMainNtfsPartition()
        {
            // Chooses the largest partition of the expected type on disk 0: "GPT: Basic Data" on a
            // GPT disk, "Installable File System" otherwise. The WMI Index counts from 0, while
            // the number handed to diskpart's "select partition" is Index + 1 for MBR and Index +
            // 2 for GPT. Example: MBR Index 1 returns 2.
            ManagementObjectSearcher DiskParts = new ManagementObjectSearcher("Select * from Win32_DiskPartition Where DiskIndex=0");
            ManagementObjectCollection PartCollection = DiskParts.Get();
            PropertyDataCollection props;
            String PartitionType;
            UInt64 PartitionSize;
            UInt32 PartitionIndex;
            int RetPartitionIndex = -1;
            UInt64 RetPartitionSize = 0;

            foreach (ManagementObject Partition in PartCollection)
            {
                props = Partition.Properties;

                PartitionType = props["Type"].Value.ToString();
                PartitionSize = Convert.ToUInt64(props["Size"].Value);
                PartitionIndex = Convert.ToUInt32(props["Index"].Value);
                LogFileMessage("FindMainNtfsPartition: Partition "+ Convert.ToString(PartitionIndex+1) + " is Type " + PartitionType);
                if (m_GptDiskDetected)
                {
                    if (PartitionType == "GPT: Basic Data")
                    {
                        if (PartitionSize > RetPartitionSize)
                        {
                            RetPartitionIndex = (int)PartitionIndex + 1 + 1;
                            RetPartitionSize = PartitionSize;
                        }
                    }
                }
                else if (PartitionType == "Installable File System")
                {
                    if (PartitionSize > RetPartitionSize)
                    {
                        RetPartitionIndex = (int)PartitionIndex + 1;
                        RetPartitionSize = PartitionSize;
                    }
                }
            }

            LogFileMessage("Main NTFS Partition on Disk 0 is Partition " + Convert.ToString(RetPartitionIndex));

            return RetPartitionIndex;
        }

        // returns 0 if not found

        int FindAvailableDriveLetter()
        {
            int Drives, DriveNumber;
            // Bit n set means the letter 'A' + n is taken. The scan starts at 2, letter C.
            // Example: a mask of 0x1C (C, D and E in use) returns 5, which ExecuteInstall turns
            // into "F:\".
            Drives = GetLogicalDrives();

            if (Drives != 0)
            {
                for (DriveNumber = 2; DriveNumber < 26; DriveNumber++)
                {
                    if ((Drives & (1 << DriveNumber)) == 0)
                        return DriveNumber;
                }
            }
            return 0;
        }

        /// <summary>
        /// mountvol with /S mounts the EFI System Partition at the given letter, and /D removes
        /// that mount point. An exit code of 0 counts as success.
        /// </summary>
        bool MountEFISystemPartition(bool Mount, string MountPoint)
        {
            Process MountVol = new Process();

            MountVol.EnableRaisingEvents = false;
            MountVol.StartInfo.FileName = "mountvol";
            if (Mount)
                MountVol.StartInfo.Arguments = MountPoint + " /s";
            else
                MountVol.StartInfo.Arguments = MountPoint + " /D";
            
            MountVol.Start();
            MountVol.WaitForExit();

            LogFileMessage("Mountvol returned " + Convert.ToString(MountVol.ExitCode));
            if (MountVol.ExitCode != 0)
                return false;

            return true;
        }
        
        
        /// <summary>
        /// Relies on the fields set by FindInstallPartition. It mounts the target if needed, copies
        /// files through InstallFiles, and undoes any temporary mount. The result is InstallFiles'
        /// result, or false if mounting failed.
        /// </summary>
        public bool ExecuteInstall()
        {
            bool rVal = false;
            string mountPoint;
            bool DriveLetterAssigned = false;
            int TempDrive;

            LogFileMessage("ExecuteInstall() ");

            // ESP route: a free letter is borrowed, the ESP is mounted there, files are copied,
            // and the letter is removed again whether or not the copy succeeded.
            if (!m_UsbInstall && m_EnableEspInstall && m_EspPartitionIndex != uint.MaxValue)
            {
                // Assign temporary drive letter to EFI System partition
                // 
                TempDrive = FindAvailableDriveLetter();
                mountPoint = Convert.ToChar(('A' + TempDrive)) + @":\";

                if (MountEFISystemPartition(true /*mount*/, mountPoint))
                {
                    rVal = InstallFiles(mountPoint, true /* Esp Install */);

                    MountEFISystemPartition(false /*Unmount*/, mountPoint);
                }
            }
            else
            {
                // A volume without a letter is mounted either at a new free letter, when
                // m_AssignDriveLetter asks for one, or on a folder under the system drive, such as
                // C: plus "\<label>_tempmount\".
                if (!m_DriveLetterAssigned)
                {
                    if (m_AssignDriveLetter)
                    {
                        TempDrive = FindAvailableDriveLetter();
                        mountPoint = Convert.ToChar(('A' + TempDrive)) + @":\";
                        LogFileMessage("Mounting HP_TOOLS Partition at " + mountPoint);
                    }
                    else
                    {
                        mountPoint = Environment.GetEnvironmentVariable("SystemDrive") + HPTOOLSVOLPATH;
                    }
                }
                else
                {
                    mountPoint = HPTOOLSVOLPATH;
                }

                try
                {
                    if (!m_DriveLetterAssigned)
                    {

                        // Here DriveLetterAssigned means the mount succeeded; without it no files
                        // are copied and the result stays false.
                        DriveLetterAssigned = MountInstallVolume(mountPoint);
                        if (DriveLetterAssigned)
                            rVal = InstallFiles(mountPoint, false /* Non Esp Install */);
                    }
                    else
                    {
                        rVal = InstallFiles(mountPoint, false /* Non Esp Install */);
                    }
                }
                finally
                {
                    // Only a folder mount made here is removed. A letter assigned at the caller's
                    // request stays in place, and a volume that already had a letter is never
                    // touched.
                    if (DriveLetterAssigned && !m_AssignDriveLetter)
                    {
                        UnmountInstallVolume(mountPoint);
                    }
                }
            }

            return rVal;
        }

        bool MountInstallVolume(string mountPoint)
        {
            bool rVal;
            UInt32 err;

            // Without a volume GUID from the find step there is nothing to mount.
            if (m_InstallPathVolGuid == null)
                return false;

            // A folder mount point must exist as an empty directory before SetVolumeMountPoint is
            // called. A drive-letter mount point needs no directory.
            if (!m_AssignDriveLetter)
                Directory.CreateDirectory(mountPoint);

            string myPoint = mountPoint.EndsWith(@"\") ? mountPoint : mountPoint + @"\";
            rVal = SetVolumeMountPoint(myPoint, m_InstallPathVolGuid);
            // The error code is read right after the call, before any other call can overwrite it.
            err = (UInt32)Marshal.GetLastWin32Error();
            if (!rVal)
            {
                LogFileMessage("SetVolumeMountPoint failed.  error " + Convert.ToString((long)err, 10));
            }
            return rVal;
        }
        
        bool UnmountInstallVolume(string mountPoint)
        {
            string myPoint = mountPoint.EndsWith(@"\") ? mountPoint : mountPoint + @"\";
            // Removes the mount point first, then deletes the folder that MountInstallVolume
            // created. Only the unmount result is returned.
            bool rVal = DeleteVolumeMountPoint(myPoint);

            Directory.Delete(mountPoint);
            return rVal;
        }

        /// <summary>
        /// Copies from C:\windows\MellaDor into a folder tree under mountPoint, using SystemDiags
        /// for diagnostics and BIOSUpdate for BIOS tools. The key files of a group are always
        /// copied. The original and newer lists follow m_InstallFileList, and Install_All_Files
        /// copies both.
        /// </summary>
        bool InstallFiles(string mountPoint, bool EspInstall)
        {
            string [] SystemDiagsKeyFiles = {"CryptRSA.efi",
                                             "CryptRSA32.efi",
                                             "audiodiags.msg.xml",
                                             "firewirediags.msg.xml",
                                             "opticaldiags.msg.xml",
                                             "usbdiags.msg.xml"};
            string[] SystemDiagsOriginalFiles = {"SystemDiags.efi",
                                                 "SystemDiags32.efi",
                                                 "SystemDiags.sig",
                                                 "SystemDiags32.sig",
                                                 "SystemDiags.s09",
                                                 "SystemDiags32.s09",
                                                 "SystemDiags.s12",
                                                 "SystemDiags32.s12",
                                                 "SystemDiags.s14",
                                                 "SystemDiags32.s14",
                                                 "AudioDiags.udz",
                                                 "AudioDiags32.udz",
                                                 "CpuDiags.udz",
                                                 "CpuDiags32.udz",
                                                 "FirewireDiags.udz",
                                                 "FirewireDiags32.udz",
                                                 "OpticalDiags.udz",
                                                 "OpticalDiags32.udz",
                                                 "VideoDiags.udz",
                                                 "VideoDiags32.udz",
                                                 "USBDiags.udz",
                                                 "USBDiags32.udz",
                                                 };
            string[] SystemDiagsNewFiles = {"HpSysDiags.efi",
                                            "HpSysDiags32.efi",
                                            "HpSysDiags.s09",
                                            "HpSysDiags32.s09",
                                            "HpSysDiags.s12",
                                            "HpSysDiags32.s12",
                                            "HpSysDiags.s14",
                                            "HpSysDiags32.s14",
                                            "AudioDiags.ndz",
                                            "AudioDiags32.ndz",
                                            "CpuDiags.ndz",
                                            "CpuDiags32.ndz",
                                            "FirewireDiags.ndz",
                                            "FirewireDiags32.ndz",
                                            "OpticalDiags.ndz",
                                            "OpticalDiags32.ndz",
                                            "VideoDiags.ndz",
                                            "VideoDiags32.ndz",
                                            "USBDiags.ndz",
                                            "USBDiags32.ndz",
                                            };


            string[] BiosUpdateKeyFiles = {"CryptRSA.efi",
                                           "CryptRSA32.efi"};
            string[] BiosUpdateOriginalFiles = {"HpBiosUpdate.efi",
                                                "HpBiosUpdate32.efi",
                                                "HpBiosUpdate.sig",
                                                "HpBiosUpdate32.sig",
                                                "HpBiosUpdate.s09",
                                                "HpBiosUpdate32.s09",
                                                "HpBiosUpdate.s12",
                                                "HpBiosUpdate32.s12",
                                                "HpBiosUpdate.s14",
                                                "HpBiosUpdate32.s14"};
            string[] BiosUpdateNewFiles = {"HpBiosMgmt.efi",
                                           "HpBiosMgmt32.efi",
                                           "HpBiosMgmt.s09",
                                           "HpBiosMgmt32.s09",
                                           "HpBiosMgmt.s12",
                                           "HpBiosMgmt32.s12",
                                           "HpBiosMgmt.s14",
                                           "HpBiosMgmt32.s14"};
            string BasePath=null;

            LogFileMessage("InstallFiles()");

            // NoCopy mode reports success without creating any folder or copying anything.
            if (m_InstallMode == InstallMode.InstallMode_NoCopy)
            {
                LogFileMessage("Installation Completed. (No Copy)");
                return true;
            }

            // On the ESP the files go below \EFI. CreateDirectory does nothing when the folder
            // already exists, so reruns are harmless.
            if (EspInstall)
            {
                Directory.CreateDirectory(mountPoint + @"\EFI");
                Directory.CreateDirectory(mountPoint + @"\EFI\IXVEVO");
                BasePath = @"\EFI\IXVEVO";
            }
            else
            {
                Directory.CreateDirectory(mountPoint + @"\MellaDor");
                BasePath = @"\MellaDor";
            }

            // SupportEnvironment installs both the diagnostics group and the BIOS group.
            if (m_InstallMode == InstallMode.InstallMode_SystemDiags || m_InstallMode == InstallMode.InstallMode_SupportEnvironment)
            {
                Directory.CreateDirectory(mountPoint + BasePath + @"\SystemDiags");
            } 
            if (m_InstallMode == InstallMode.InstallMode_HPBiosUpdate || m_InstallMode == InstallMode.InstallMode_SupportEnvironment)
            {
                Directory.CreateDirectory(mountPoint + BasePath + @"\BIOSUpdate");
                Directory.CreateDirectory(mountPoint + BasePath + @"\BIOS");
                Directory.CreateDirectory(mountPoint + BasePath + @"\BIOS\Current");
                Directory.CreateDirectory(mountPoint + BasePath + @"\BIOS\New");
                Directory.CreateDirectory(mountPoint + BasePath + @"\BIOS\Previous");
            } 

            if (m_InstallMode == InstallMode.InstallMode_SystemDiags || m_InstallMode == InstallMode.InstallMode_SupportEnvironment)
            {
                // Existing destination files are reset to Normal attributes so that the
                // overwriting File.Copy below is not refused for read-only or hidden files.
                foreach (string file in SystemDiagsKeyFiles)
                {
                    if (File.Exists(mountPoint + BasePath + @"\SystemDiags\" + file))
                    {
                        File.SetAttributes(mountPoint + BasePath + @"\SystemDiags\" + file, FileAttributes.Normal);
                    }
                }
                foreach (string file in SystemDiagsOriginalFiles)
                {
                    if (File.Exists(mountPoint + BasePath + @"\SystemDiags\" + file))
                    {
                        File.SetAttributes(mountPoint + BasePath + @"\SystemDiags\" + file, FileAttributes.Normal);
                    }
                }
                foreach (string file in SystemDiagsNewFiles)
                {
                    if (File.Exists(mountPoint + BasePath + @"\SystemDiags\" + file))
                    {
                        File.SetAttributes(mountPoint + BasePath + @"\SystemDiags\" + file, FileAttributes.Normal);
                    }
                }
            }

            if (m_InstallMode == InstallMode.InstallMode_HPBiosUpdate || m_InstallMode == InstallMode.InstallMode_SupportEnvironment)
            {
                foreach (string file in BiosUpdateKeyFiles)
                {
                    if (File.Exists(mountPoint + BasePath + @"\BIOSUpdate\" + file))
                    {
                        File.SetAttributes(mountPoint + BasePath + @"\BIOSUpdate\" + file, FileAttributes.Normal);
                    }
                }
                foreach (string file in BiosUpdateOriginalFiles)
                {
                    if (File.Exists(mountPoint + BasePath + @"\BIOSUpdate\" + file))
                    {
                        File.SetAttributes(mountPoint + BasePath + @"\BIOSUpdate\" + file, FileAttributes.Normal);
                    }
                }
                foreach (string file in BiosUpdateNewFiles)
                {
                    if (File.Exists(mountPoint + BasePath + @"\BIOSUpdate\" + file))
                    {
                        File.SetAttributes(mountPoint + BasePath + @"\BIOSUpdate\" + file, FileAttributes.Normal);
                    }
                }
            } // BIOS updates

            // Any copy failure, such as a missing source file, aborts the whole install with
            // false. Files copied before the failure stay on the volume.
            try
            {
                if (m_InstallMode == InstallMode.InstallMode_SystemDiags || m_InstallMode == InstallMode.InstallMode_SupportEnvironment)
                {
                    foreach (string file in SystemDiagsKeyFiles)
                    {
                        File.Copy(@"C:\windows\MellaDor\" + file, mountPoint + BasePath + @"\SystemDiags\" + file, true);
                    }
                    // Example: Install_2014_FileList copies the key files plus
                    // SystemDiagsNewFiles, and skips the original list.
                    if (m_InstallFileList == InstallFileList.Install_Original_FileList || m_InstallFileList == InstallFileList.Install_All_Files)
                    {
                        foreach (string file in SystemDiagsOriginalFiles)
                        {
                            File.Copy(@"C:\windows\MellaDor\" + file, mountPoint + BasePath + @"\SystemDiags\" + file, true);
                        }
                    }
                    if (m_InstallFileList == InstallFileList.Install_2014_FileList || m_InstallFileList == InstallFileList.Install_All_Files)
                    {
                        foreach (string file in SystemDiagsNewFiles)
                        {
                            File.Copy(@"C:\windows\MellaDor\" + file, mountPoint + BasePath + @"\SystemDiags\" + file, true);
                        }
                    }
                }

                
                if (m_InstallMode == InstallMode.InstallMode_HPBiosUpdate || m_InstallMode == InstallMode.InstallMode_SupportEnvironment)
                {
                    foreach (string file in BiosUpdateKeyFiles)
                    {
                        File.Copy(@"C:\windows\MellaDor\" + file, mountPoint + BasePath + @"\BIOSUpdate\" + file, true);
                    }
                    if (m_InstallFileList == InstallFileList.Install_Original_FileList || m_InstallFileList == InstallFileList.Install_All_Files)
                    {
                        foreach (string file in BiosUpdateOriginalFiles)
                        {
                            File.Copy(@"C:\windows\MellaDor\" + file, mountPoint + BasePath + @"\BIOSUpdate\" + file, true);
                        }
                    }
                    if (m_InstallFileList == InstallFileList.Install_2014_FileList || m_InstallFileList == InstallFileList.Install_All_Files)
                    {
                        foreach (string file in BiosUpdateNewFiles)
                        {
                            File.Copy(@"C:\windows\MellaDor\" + file, mountPoint + BasePath + @"\BIOSUpdate\" + file, true);
                        }
                    }
                }
            }
            catch
            {
                LogFileMessage("Files to copy not found.  Aborting Installation.");
                return false;
            }

            LogFileMessage("All Files Copied Successfully.");
            LogFileMessage("Installation Completed.");
            return true;
        }

        /// <summary>
        /// Maps the lowercased UI culture name to the element name used in the embedded messages
        /// XML. The first two letters choose the language; Portuguese and Chinese also check the
        /// full name.
        /// </summary>
        string GetLanguageIdentifier(string strName)
        {

            if (strName != "")
            {
                switch (strName.Substring(0, 2))
                {
                    case "ar":
                        return "ar-SA";
                    case "bg":
                        return "bg-BG";
                    case "ca":
                        return "ca-ES";
                    case "pt":
                        // "pt-br" maps to pt-BR; every other Portuguese name maps to pt-PT.
                        if (strName == "pt-br")
                            return "pt-BR";

                        return "pt-PT";
                    case "zh":
                        // Chinese names other than these three fall back to zh-CN.
                        if (strName == "zh-cn")
                            return "zh-CN";
                        else if (strName == "zh-hk")
                            return "zh-HK";
                        else if (strName == "zh-tw")
                            return "zh-TW";
                        return "zh-CN";
                    case "cs":
                        return "cs-CZ";
                    case "da":
                        return "da-DK";
                    case "et":
                        return "et-EE";
                    case "nl":
                        return "nl-NL";
                    case "en":
                        return "en-US";
                    case "fi":
                        return "fi-FI";
                    case "fr":
                        return "fr-FR";
                    case "de":
                        return "de-DE";
                    case "el":
                        return "el-GR";
                    case "he":
                        return "he-IL";
                    case "hu":
                        return "hu-HU";
                    case "it":
                        return "it-IT";
                    case "ja":
                        return "ja-JP";
                    case "ko":
                        return "ko-KR";
                    case "lt":
                        return "lt-LT";
                    case "lv":
                        return "lv-LV";
                    case "nb":
                    // All three Norwegian codes share the nb-NO messages.
                    case "no":
                    case "nn":
                        return "nb-NO";
                    case "pl":
                        return "pl-PL";
                    case "ro":
                        return "ro-RO";
                    case "ru":
                        return "ru-RU";
                    case "sk":
                        return "sk-SK";
                    case "sl":
                        return "sl-SI";
                    case "sr":
                      return "sr-BA"; // cyrillic Bosnia
                    case "es":
                        return "es-ES";
                    case "sv":
                        return "sv-SE";
                    case "th":
                        return "th-TH";
                    case "tr":
                        return "tr-TR";
                    case "uk":
                        return "uk-UA";
                    case "hr":
                        return "hr-HR";
                    default:
                        // Any language not listed, like an empty name, gets the en-US messages.
                        return "en-US";
                }

            }

            // default
            return "en-US";
        }

        public DialogResult LocalizedMessageDisplay(string MessageTag, MessageBoxButtons Buttons)
        {

            // Get Thread ID... This can have a value such as en-US or ja-JP. If the 
            // value is not found the default en-US is used
            string strName = System.Globalization.CultureInfo.CurrentUICulture.Name.ToLower();

            // In silent mode nothing is shown and Yes is returned, so yes/no questions count as
            // accepted.
            if (!m_SilentMode)
            {
                // Open InstallerMessages.xml
                XmlDocument doc, doc2;
                XmlNodeList list, MessageList;

                // Get Language Identifier
                string LangIdentifier = GetLanguageIdentifier( strName );

                // Install messages xml file
                try
                {
                    // Get the file from the internal Resource directory not exposed to the OS
                    Assembly assem = Assembly.GetExecutingAssembly();
                    // The manifest resource name is the default namespace followed by the file
                    // name.
                    Stream fs = assem.GetManifestResourceStream("Installer.InstallerMessages.xml");

                    doc = new XmlDocument();
                    // With no resolver, DTD and external entity references in the XML are not
                    // fetched.
                    doc.XmlResolver = null;
                    doc.Load(fs);
                }
                catch (Exception e)
                {
                    LogFileMessage("Reading InstallerMessages.xml threw an Exception: " + e.Message);
                    // If the messages can't be loaded, the method returns No, which callers treat
                    // as a refusal.
                    return DialogResult.No;
                }

                // Get Element List
                list = doc.GetElementsByTagName(LangIdentifier);
                doc2 = new XmlDocument();
                doc2.XmlResolver = null;
                // The first element for the language is re-parsed on its own, so the MessageTag
                // search is limited to that language's messages.
                doc2.LoadXml(list[0].OuterXml);
                MessageList = doc2.GetElementsByTagName(MessageTag);

                // The text of the first element named MessageTag becomes the message shown.
                string MessageString = MessageList[0].InnerText;

                // Return the right message to the message display routine
                return MessageBox.Show(
                    MessageString,
                    "IXVEVO System Diagnostics Installer",
                    Buttons,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.ServiceNotification
                );
            } // If !m_SilentMode
            else
            {
                // Always return true if silent mode
                return DialogResult.Yes;
            }
        }

        /// <summary>
        /// Generic message display
        /// </summary>
        public DialogResult MessageDisplay(string MessageString, MessageBoxButtons Buttons)
        {
            // Shows a ready-made message with the same title and icon as LocalizedMessageDisplay.
            // In silent mode it returns Yes without showing anything.
            if (!m_SilentMode)
            {
                // ServiceNotification puts the box on the active desktop even when no user is
                // logged on, for example when the installer runs as a service.
                return MessageBox.Show(
                    MessageString,
                    "IXVEVO System Diagnostics Installer",
                    Buttons,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.ServiceNotification
                );
            } // If !m_SilentMode
            else
            {
                // Always return true if silent mode
                return DialogResult.Yes;
            }
        }

    }
}

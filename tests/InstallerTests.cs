/*
 * Runs the built installer end to end against a fake machine per test. Each test lays down a fresh
 * folder of WMI tables and other files, runs the installer on it through stubs/run, and then
 * checks the exit code and what the run left behind. That includes the installer log, diskpart.log
 * and mountvol.log, the rewritten .tsv tables, and Mono's registry store. One test loads
 * Installer.exe by reflection instead, and another reads the embedded message XML against the
 * source of InstallPath.cs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace Installer.Tests
{
    // Each test runs the installer as its users do, stubs/run DIR options, on a machine folder it lays.
    public class InstallerTests
    {
        /// <summary>
        /// Four folders above the test binaries' directory, from which src and stubs are reached.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        /// <summary>
        /// Fixed to the Debug net48 build, which must exist before the tests run.
        /// </summary>
        static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/Installer.exe");
        static readonly string Machines = Path.Combine(Path.GetTempPath(), "installer-tests");
        /// <summary>
        /// Header lines of the tables; column names must match the properties the installer
        /// queries, which the stub looks up case-insensitively.
        /// </summary>
        const string Drives = "Index\tInterfaceType\tPartitions\tSize\n";
        const string Partitions = "DiskIndex\tIndex\tType\tStartingOffset\tSize\n";
        /// <summary>
        /// One fixed NTFS volume, C:, with DriveType 3; the tests use 2 for removable volumes.
        /// </summary>
        const string Volumes = "DeviceID\tLabel\tDriveLetter\tDriveType\tFileSystem\nV0\tWindows\tC:\t3\tNTFS\n";
        /// <summary>
        /// Disk 0 holds a 100 MiB system partition at 1 MiB and a basic data partition starting at
        /// 117 MiB (122683392 = 117 * 1048576) of about 238 GiB.
        /// </summary>
        const string GptDisk = Partitions + "0\t0\tGPT: System\t1048576\t104857600\n0\t1\tGPT: Basic Data\t122683392\t255937830912\n";

        static InstallerTests()
        {
            // Runs once per test run, so folders from an earlier run never leak into this one.
            if (Directory.Exists(Machines))
                Directory.Delete(Machines, true);
        }

        // The sample machine of stubs/machine, with the given files (name, text, name, text, ...) laid over it
        static string Machine(params string[] Files)
        {
            // A new GUID folder per call keeps each test's machine apart.
            string Dir = Path.Combine(Machines, Guid.NewGuid().ToString());
            Directory.CreateDirectory(Dir);
            foreach (string Sample in Directory.GetFiles(Path.Combine(Root, "stubs/machine")))
                File.Copy(Sample, Path.Combine(Dir, Path.GetFileName(Sample)));
            // Files are taken in name/text pairs; an odd count throws at Files[i + 1].
            for (int i = 0; i < Files.Length; i += 2)
                File.WriteAllText(Path.Combine(Dir, Files[i]), Files[i + 1]);
            return Dir;
        }

        static int Run(string Dir, string Options)
        {
            // The options are joined into one command line and split again by bash. The result is
            // whatever exit code the script ends with, compared against Main's 0, 1 and 2.
            Process Installer = Process.Start(new ProcessStartInfo("bash", Root + "/stubs/run " + Dir + " " + Options) { UseShellExecute = false });
            Installer.WaitForExit();
            return Installer.ExitCode;
        }

        static string Read(string Dir, string Name)
        {
            string FilePath = Path.Combine(Dir, Name);
            // A missing file reads as "", so Equal("", ...) asserts that nothing was written.
            return File.Exists(FilePath) ? File.ReadAllText(FilePath) : "";
        }

        static string Log(string Dir)
        {
            // On Unix a backslash is not a separator and "c:" is not rooted, so this Windows path
            // names a single file inside the machine folder.
            return Read(Dir, @"c:\windows\MellaDor\Installer.log");
        }

        // The registry value, in Mono's registry store that stubs/run keeps in the machine folder
        static string HpToolsSize(string Dir)
        {
            return Read(Dir, "registry/LocalMachine/software/policies/mellador/hpdrvmntsvc/values.xml");
        }

        // An SMBIOS table holding the BIOS Information structure alone
        static string Smbios(string Dir, ulong BiosCharacteristics)
        {
            // Byte 0, the type, stays 0. Byte 1 gives a 24-byte formatted area, and the
            // characteristics QWORD goes at offset 10, as SMBIOS lays out the BIOS Information
            // structure. The two trailing zero bytes end an empty string set.
            byte[] Table = new byte[26];
            Table[1] = 24;
            BitConverter.GetBytes(BiosCharacteristics).CopyTo(Table, 10);
            File.WriteAllBytes(Path.Combine(Dir, "smbios.bin"), Table);
            return Dir;
        }

        [Fact]
        public void StartCreatesThePartitionFindsItAndInstalls()
        {
            string Dir = Machine();
            Assert.Equal(0, Run(Dir, "/silent /mode:NoCopy"));
            // On the unchanged sample machine the partition is 5120 MB.
            Assert.Contains("Create partition primary size=5120", Read(Dir, "diskpart.log"));
            // The new volume shows up with no drive letter, DriveType 3 and FAT32.
            Assert.Contains("\tHP_TOOLS\t\t3\tFAT32", Read(Dir, "Win32_Volume.tsv"));
            Assert.EndsWith("Installation Completed. (No Copy)\n", Log(Dir));
        }

        [Fact]
        public void LogStartsWithTheVersionAndFollowsEachStep()
        {
            // The volume is labelled DIAGS but the option says Diags, so the label match ignores
            // case. The empty diskpart.log shows nothing was created.
            string Dir = Machine("Win32_Volume.tsv", Volumes + "V1\tDIAGS\t\t3\tFAT32\n");
            Assert.Equal(0, Run(Dir, "/silent /mode:NoCopy /label:Diags"));
            string[] Lines = Log(Dir).Split('\n');
            Assert.Equal("Installer " + AssemblyName.GetAssemblyName(Exe).Version, Lines[0]);
            Assert.Contains("Searching for Diags partitions. ", Lines);
            Assert.Contains("Partition: DIAGS - no Drive Letter", Lines);
            Assert.Equal("", Read(Dir, "diskpart.log"));
        }

        [Fact]
        public void FileListFromTheBiosCharacteristics()
        {
            // Usb gets the same bits as Bit53, so only /usb can account for its different list.
            string Bit53 = Smbios(Machine(), 1UL << 53), Bits53And54 = Smbios(Machine(), 3UL << 53), Usb = Smbios(Machine(), 1UL << 53);
            Run(Bit53, "/silent /mode:NoCopy");
            Run(Bits53And54, "/silent /mode:NoCopy");
            Run(Usb, "/silent /mode:NoCopy /usb");

            Assert.Contains("Install File List: Install_2014_FileList", Log(Bit53));
            Assert.Contains("Install File List: Install_Original_FileList", Log(Bits53And54));
            Assert.Contains("Install File List: Install_All_Files", Log(Usb));
        }

        [Fact]
        public void PartitionSizeFromTheScidOrTheSizeOption()
        {
            string Scid = Machine("HP_BIOSSetting.tsv", "Name\tValue\nSystem Configuration ID\tA1000003\nPCID\tA0000000\n");
            Assert.Equal(0, Run(Scid, "/silent /mode:NoCopy"));
            // 0x280000000 is 10737418240 bytes, or 10 GiB, which is why the registry holds 10240.
            Assert.Contains("Using HP_TOOLS Size 0x280000000", Log(Scid));
            Assert.Contains(">10240<", HpToolsSize(Scid));

            string Sized = Machine();
            Assert.Equal(0, Run(Sized, "/silent /mode:NoCopy /size:300"));
            Assert.Contains("Create partition primary size=300", Read(Sized, "diskpart.log"));
        }

        [Fact]
        public void SizeRules_BlankScidUnknownVersionAndIndexAboveThree()
        {
            string Blank = Machine("HP_BIOSSetting.tsv", "Name\tValue\nSystem Configuration ID\t \nPCID\tA1000000\n");
            string Version = Machine("HP_BIOSSetting.tsv", "Name\tValue\nPCID\tB0000000\n");
            string Index = Machine("HP_BIOSSetting.tsv", "Name\tValue\nPCID\tA0000005\n");
            Run(Blank, "/silent /mode:NoCopy");
            Run(Version, "/silent /mode:NoCopy");
            Run(Index, "/silent /mode:NoCopy");

            // 0x6400000 is 104857600 bytes, or 100 MB. 0x80000000 is 2 GiB, written to the
            // registry as 2048.
            Assert.Contains("Using HP_TOOLS Size 0x6400000", Log(Blank));
            Assert.Contains("Using HP_TOOLS Size 0x80000000", Log(Version));
            Assert.Contains("Using HP_TOOLS Size 0x80000000", Log(Index));
            Assert.Contains(">100<", HpToolsSize(Blank));
            Assert.Contains(">2048<", HpToolsSize(Index));
        }

        [Fact]
        public void GptDiskWithEspAndEspOptionInstallsToTheEsp()
        {
            string Dir = Machine("Win32_DiskPartition.tsv", GptDisk);
            Assert.Equal(0, Run(Dir, "/silent /esp /mode:NoCopy"));
            // mountvol mounts the ESP at D: with /s and removes the mount point with /D. No
            // diskpart.log means no partition was made.
            Assert.Equal("D:/s\nD:/D\n", Read(Dir, "mountvol.log"));
            Assert.Equal("", Read(Dir, "diskpart.log"));

            // a USB install on the same machine goes to the key, not the ESP
            string Usb = Machine("Win32_DiskPartition.tsv", GptDisk, "Win32_DiskDrive.tsv", Drives + "0\tIDE\t2\t256060514304\n1\tUSB\t1\t8004304896\n",
                                 "Win32_Volume.tsv", Volumes + "V1\tHP_TOOLS\tE:\t2\tFAT32\n");
            Assert.Equal(0, Run(Usb, "/silent /usb /esp /mode:NoCopy"));
            Assert.Equal("", Read(Usb, "mountvol.log"));
            Assert.Contains("Partition: HP_TOOLS - Drive Letter", Log(Usb));
        }

        [Fact]
        public void FindXp_WalksTheVolumesThroughKernel32()
        {
            // Find_XP runs on Windows before Vista alone, so the test calls it in the built Installer.exe;
            // it needs no more of the object than the label and the kind of install
            string Dir = Machine("Win32_Volume.tsv", Volumes + "V1\tHP_TOOLS\t\t2\tFAT32\nV2\thp_tools\t\t3\tFAT32\nV3\tHP_TOOLS\tF:\t3\tFAT32\n");
            // GetUninitializedObject skips the constructor, so only the two fields set below hold
            // values. HPTOOLSVOLPATH is read with GetField's default flags, which include public
            // instance fields.
            Type InstallPath = Assembly.LoadFrom(Exe).GetType("Installer.InstallPath");
            Func<bool, string> Found = UsbInstall =>
            {
                object Install = FormatterServices.GetUninitializedObject(InstallPath);
                InstallPath.GetField("m_VolumeLabel", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Install, "HP_TOOLS");
                InstallPath.GetField("m_UsbInstall", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Install, UsbInstall);
                Assert.True((bool)InstallPath.GetMethod("Find_XP", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Install, null));
                return InstallPath.GetField("m_InstallPathVolGuid", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Install) + " " + InstallPath.GetField("HPTOOLSVOLPATH").GetValue(Install);
            };
            // The stub reads <Class>.tsv from the working directory, and this changes it for the
            // whole test process.
            Environment.CurrentDirectory = Dir;

            // V1 is the removable HP_TOOLS volume, found only for a USB install. A fixed-disk
            // install takes V2 even though its label is lowercase and V3 follows it. With no drive
            // letter, both are reached through the temporary mount path.
            Assert.Equal(@"V1 \HP_TOOLS_tempmount\", Found(true));
            Assert.Equal(@"V2 \HP_TOOLS_tempmount\", Found(false));
            File.WriteAllText("Win32_Volume.tsv", Volumes + "V3\tHP_TOOLS\tF:\t3\tFAT32\n");
            // With only V3 left, its own letter F: is used instead of a temporary mount.
            Assert.Equal(@"V3 F:\", Found(false));
        }

        [Fact]
        public void NoFreeSpaceShrinksTheLargestNtfsPartitionThenCreates()
        {
            // A single NTFS partition fills the disk, leaving no room without a shrink.
            string Dir = Machine("Win32_DiskPartition.tsv", Partitions + "0\t0\tInstallable File System\t1048576\t256000000000\n");
            Assert.Equal(0, Run(Dir, "/silent /mode:NoCopy"));
            Assert.Contains("Select partition 1\nShrink desired=5128", Read(Dir, "diskpart.log"));
            // Shrinking by 5128 MiB (5377097728 bytes) leaves 256000000000 - 5377097728 =
            // 250622902272. The new 5120 MiB partition then starts where the shrunk one ends:
            // 1048576 + 250622902272 = 250623950848.
            Assert.Contains("0\t0\tInstallable File System\t1048576\t250622902272\n0\t1\tInstallable File System\t250623950848\t5368709120", Read(Dir, "Win32_DiskPartition.tsv"));
        }

        [Fact]
        public void FreeSpace_AGapBetweenPartitionsNeedsNoShrink()
        {
            // The first partition ends at 1048576 + 100000000000 = 100001048576. That leaves a gap
            // of 9998951424 bytes, about 9535 MiB, before the second, which is more than the 5120
            // MiB needed.
            string Dir = Machine("Win32_DiskPartition.tsv", Partitions + "0\t0\tInstallable File System\t1048576\t100000000000\n0\t1\tInstallable File System\t110000000000\t146060514304\n");
            Assert.Equal(0, Run(Dir, "/silent /mode:NoCopy"));
            Assert.DoesNotContain("Shrink", Read(Dir, "diskpart.log"));
            // The new partition is placed at the start of the gap.
            Assert.Contains("0\t1\tInstallable File System\t100001048576\t5368709120", Read(Dir, "Win32_DiskPartition.tsv"));
        }

        [Fact]
        public void FourPartitions_RefusedOnMbrOnly()
        {
            string Mbr = Machine("Win32_DiskDrive.tsv", Drives + "0\tIDE\t4\t256060514304\n");
            // Both disks report four partitions, but only the one with the GPT partition table is
            // allowed to go ahead.
            string Gpt = Machine("Win32_DiskDrive.tsv", Drives + "0\tIDE\t4\t356060514304\n", "Win32_DiskPartition.tsv", GptDisk);
            Assert.Equal(1, Run(Mbr, "/silent /mode:NoCopy"));
            Assert.Equal(0, Run(Gpt, "/silent /mode:NoCopy"));
            Assert.Contains("Main Drive already has four partitions.", Log(Mbr));
            Assert.Equal("", Read(Mbr, "diskpart.log"));
        }

        [Fact]
        public void GptShrink_TellsDiskpartTheIndexPlusTwo()
        {
            string Dir = Machine("Win32_DiskPartition.tsv", GptDisk);
            Assert.Equal(0, Run(Dir, "/silent /mode:NoCopy"));
            // The basic data partition has Index 1, and 1 + 2 = 3 is what diskpart is told.
            Assert.Contains("Select partition 3", Read(Dir, "diskpart.log"));
            // 255937830912 - 250560733184 = 5377097728, the same 5128 MiB shrink as on the NTFS
            // disk.
            Assert.Contains("0\t1\tGPT: Basic Data\t122683392\t250560733184", Read(Dir, "Win32_DiskPartition.tsv"));
        }

        [Fact]
        public void UsbKeyIsRelabelledFoundAndInstalledTo()
        {
            // The key's volume carries another label and the letter E:.
            string Dir = Machine("Win32_DiskDrive.tsv", Drives + "0\tIDE\t1\t256060514304\n1\tUSB\t1\t8004304896\n",
                                 "Win32_Volume.tsv", Volumes + "V1\tKINGSTON\tE:\t2\tFAT32\n");
            Assert.Equal(0, Run(Dir, "/silent /usb /mode:NoCopy"));
            // It is relabelled HP_TOOLS and keeps its letter.
            Assert.Contains("V1\tHP_TOOLS\tE:\t2\tFAT32", Read(Dir, "Win32_Volume.tsv"));
            Assert.Contains("Partition: HP_TOOLS - Drive Letter", Log(Dir));
        }

        [Fact]
        public void UsbBranches_EmptyKeyIsPartitionedAndNoKeyFails()
        {
            // Empty has a USB disk with no partitions. None has no USB disk at all, so the USB
            // install fails with 1.
            string Empty = Machine("Win32_DiskDrive.tsv", Drives + "0\tIDE\t1\t256060514304\n1\tUSB\t0\t8004304896\n");
            string None = Machine();
            Assert.Equal(0, Run(Empty, "/silent /usb /mode:NoCopy"));
            Assert.Equal(1, Run(None, "/silent /usb /mode:NoCopy"));
            Assert.StartsWith("Select disk 1\n", Read(Empty, "diskpart.log"));
            Assert.Contains("\tHP_TOOLS\t\t2\tFAT32", Read(Empty, "Win32_Volume.tsv"));
        }

        [Fact]
        public void InstallCopiesTheModesFilesToTheAssignedLetter()
        {
            string Dir = Machine("Win32_Volume.tsv", Volumes + "V1\tHP_TOOLS\t\t3\tFAT32\n");
            string[] Files = { "CryptRSA.efi", "CryptRSA32.efi", "HpBiosMgmt.efi", "HpBiosMgmt32.efi", "HpBiosMgmt.s09", "HpBiosMgmt32.s09", "HpBiosMgmt.s12", "HpBiosMgmt32.s12", "HpBiosMgmt.s14", "HpBiosMgmt32.s14" };
            foreach (string Name in Files)
                File.WriteAllText(Path.Combine(Dir, @"C:\windows\MellaDor\" + Name), Name);

            Assert.Equal(0, Run(Dir, "/silent /letter /mode:HPBiosUpdate"));
            // /letter gives the volume D:, the first letter after the sample's C:.
            Assert.Contains("V1\tHP_TOOLS\tD:\t3\tFAT32", Read(Dir, "Win32_Volume.tsv"));
            foreach (string Name in Files)
                Assert.Equal(Name, Read(Dir, @"D:\\MellaDor\BIOSUpdate\" + Name));
            Assert.True(Directory.Exists(Path.Combine(Dir, @"D:\\MellaDor\BIOS\Previous")));
        }

        [Fact]
        public void MissingPayloadFile_AbortsTheInstall()
        {
            string Dir = Machine("Win32_Volume.tsv", Volumes + "V1\tHP_TOOLS\tE:\t3\tFAT32\n");
            // Only one payload file is present, and the default mode, SystemDiags, needs more, so
            // the install stops with 1.
            File.WriteAllText(Path.Combine(Dir, @"C:\windows\MellaDor\CryptRSA.efi"), "");
            Assert.Equal(1, Run(Dir, "/silent"));
            Assert.Contains("Files to copy not found.  Aborting Installation.", Log(Dir));
        }

        [Fact]
        public void EveryMessageTagHasItsTextInEveryLanguage()
        {
            XmlDocument Messages = new XmlDocument();
            Messages.Load(Assembly.LoadFrom(Exe).GetManifestResourceStream("Installer.InstallerMessages.xml"));
            string Source = File.ReadAllText(Path.Combine(Root, "src/InstallPath.cs"));
            // Each language is a "xx-xx" code returned in InstallPath.cs, and each tag is a name
            // passed to LocalizedMessageDisplay. A missing language element or tag gives null and
            // fails the test with NullReferenceException, and an empty text fails NotEmpty.
            foreach (Match Language in Regex.Matches(Source, "return \"(\\w\\w-\\w\\w)\";"))
                foreach (Match Tag in Regex.Matches(Source, "LocalizedMessageDisplay\\(\"(\\w+)\""))
                    Assert.NotEmpty(Messages.GetElementsByTagName(Language.Groups[1].Value)[0][Tag.Groups[1].Value].InnerText);
        }

        [Fact]
        public void Options_UnreadableOnesExitTwoAndDoNothing()
        {
            // These fail in turn on an unknown name, a non-numeric size, an unknown mode, an empty
            // label and a value on a flag. The empty log shows the run stopped before any install
            // work.
            foreach (string Options in new[] { "/bogus", "/size:big", "/mode:Fast", "/label:", "/usb:yes" })
            {
                string Dir = Machine();
                Assert.Equal(2, Run(Dir, Options));
                Assert.Equal("", Log(Dir));
            }
        }
    }
}

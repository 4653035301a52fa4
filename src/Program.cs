/*
 * Reads the command-line options into settings and drives an InstallPath in a fixed order. It
 * looks for the install partition, and only if none is found does it create one and look again. It
 * then installs. An option that cannot be read returns before any InstallPath is made.
 */
using System;

namespace Installer
{
    static class Program
    {
        /***********************************
         * Main
         *   exit code 0: installed, 1: a step failed, 2: an option that cannot be read
         */
        [STAThread]
        static int Main(string[] args)
        {
            string VolumeLabel = "HP_TOOLS";
            bool AssignDriveLetter = false;
            bool UsbInstall = false;
            bool SilentMode = false;
            bool EnableEspInstall = false;
            ulong PartitionSize = 0;
            InstallMode InstallOption = InstallMode.InstallMode_SystemDiags;

            try
            {
                foreach (string Arg in args)
                {
                    // The option is split at the first colon only, so a value may itself hold
                    // colons. The name is lowercased, so /USB works, but the value keeps its case.
                    // No colon gives a null value, while "/label:" gives an empty one.
                    int Colon = Arg.IndexOf(':');
                    string Name = (Colon < 0 ? Arg : Arg.Substring(0, Colon)).ToLowerInvariant();
                    string Value = (Colon < 0) ? null : Arg.Substring(Colon + 1);

                    // Each flag must come without a value and each other option with one, so
                    // "/usb:yes" and "/label:" both fall through to the final throw.
                    if (Name == "/label" && !string.IsNullOrEmpty(Value))
                        VolumeLabel = Value;
                    else if (Name == "/size" && Value != null)
                        PartitionSize = checked(Convert.ToUInt64(Value) * 1048576);
                    else if (Name == "/mode" && Value != null)
                        InstallOption = (InstallMode)Enum.Parse(typeof(InstallMode), "InstallMode_" + Value, true);
                    else if (Name == "/letter" && Value == null)
                        AssignDriveLetter = true;
                    else if (Name == "/usb" && Value == null)
                        UsbInstall = true;
                    else if (Name == "/silent" && Value == null)
                        SilentMode = true;
                    else if (Name == "/esp" && Value == null)
                        EnableEspInstall = true;
                    else
                        throw new ArgumentException(Arg);
                }
            }
            catch (Exception)
            {
                // Every failure while reading options lands here, whether it is ArgumentException,
                // FormatException from a non-numeric size, OverflowException from a size past
                // ulong, or an unknown mode name from Enum.Parse. Nothing has been touched yet. As
                // a worked case, /size:300 parses to 300 * 1048576 = 314572800 bytes, and
                // /mode:nocopy parses to InstallMode_NoCopy because Enum.Parse ignores case.
                Console.Error.WriteLine("Usage: Installer [/label:NAME] [/letter] [/usb] [/silent] [/esp] [/size:MB] [/mode:NoCopy|SystemDiags|HPBiosUpdate|SupportEnvironment]");
                return 2;
            }

            // PartitionSize stays 0 unless /size was given.
            InstallPath Install = new InstallPath(VolumeLabel, AssignDriveLetter, UsbInstall, SilentMode, InstallOption, PartitionSize, EnableEspInstall);

            if (!Install.FindInstallPartition())
            {
                // The second search runs only if creation reported success; it locates the new
                // partition before install. If either step fails, the program exits with 1.
                if (!Install.CreateInstallPartition() || !Install.FindInstallPartition())
                    return 1;
            }

            return Install.ExecuteInstall() ? 0 : 1;
        }
    }
}

/*
 * The installer's modes, picked with the /mode option, and the sets of files it can install.
 */
namespace Installer
{
    enum InstallMode
    {
        InstallMode_NoCopy,
        InstallMode_SystemDiags,
        InstallMode_HPBiosUpdate,
        InstallMode_SupportEnvironment
    }

    enum InstallFileList
    {
        Install_Original_FileList = 0,
        Install_2014_FileList,
        Install_All_Files
    }
}

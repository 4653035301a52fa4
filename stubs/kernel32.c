/*
 * Stand-in for the kernel32.dll entry points the installer declares, for running it under Mono off
 * Windows (src/App.config maps kernel32.dll to this libkernel32.so). It works on the machine folder,
 * the working directory: the volumes are the rows of Win32_Volume.tsv (DeviceID, Label, DriveLetter,
 * DriveType, FileSystem) and the SMBIOS table is smbios.bin.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_ROWS 64
#define MAX_COLUMNS 16
#define CELL_SIZE 256

static char Table[MAX_ROWS][MAX_COLUMNS][CELL_SIZE];
static int Rows, Columns, NextVolume;
static uint32_t LastError;

/* Reads Win32_Volume.tsv into Table (row 0: the names); returns the number of rows. */
static int LoadVolumes(void)
{
    char Line[MAX_COLUMNS * CELL_SIZE];
    FILE *File = fopen("Win32_Volume.tsv", "r");

    memset(Table, 0, sizeof Table);
    Rows = 0;
    while (File && Rows < MAX_ROWS && fgets(Line, sizeof Line, File))
    {
        char *Cell = strtok(Line, "\r\n") ? Line : NULL;
        int Column = 0;
        if (Cell == NULL)
            continue;
        for (char *Tab; Column < MAX_COLUMNS; Cell = Tab + 1)
        {
            Tab = strchr(Cell, '\t');
            if (Tab)
                *Tab = 0;
            snprintf(Table[Rows][Column++], CELL_SIZE, "%s", Cell);
            if (!Tab)
                break;
        }
        if (Rows++ == 0)
            Columns = Column;
    }
    if (File)
        fclose(File);
    return Rows;
}

static void SaveVolumes(void)
{
    FILE *File = fopen("Win32_Volume.tsv", "w");
    for (int Row = 0; File && Row < Rows; Row++)
        for (int Column = 0; Column < Columns; Column++)
            fprintf(File, "%s%c", Table[Row][Column], Column + 1 < Columns ? '\t' : '\n');
    if (File)
        fclose(File);
}

static char *Cell(int Row, const char *Name)
{
    for (int Column = 0; Column < Columns; Column++)
        if (strcmp(Table[0][Column], Name) == 0)
            return Table[Row][Column];
    return Table[Row][MAX_COLUMNS - 1];
}

/* The row of a volume named by its DeviceID or by its drive root "E:\"; 0 when there is none. */
static int FindVolumeRow(const char *Root)
{
    LoadVolumes();
    for (int Row = 1; Root && Row < Rows; Row++)
    {
        const char *Letter = Cell(Row, "DriveLetter");
        if (strcmp(Cell(Row, "DeviceID"), Root) == 0 ||
            (Letter[0] && strncmp(Letter, Root, 2) == 0 && strcmp(Root + 2, "\\") == 0))
            return Row;
    }
    errno = LastError = 2; /* ERROR_FILE_NOT_FOUND; Mono reads errno for Marshal.GetLastWin32Error */
    return 0;
}

static int IsDriveRoot(const char *Path)
{
    return strlen(Path) == 3 && Path[1] == ':' && Path[2] == '\\';
}

uint32_t GetSystemFirmwareTable(uint32_t Provider, uint32_t TableId, uint8_t *Buffer, uint32_t BufferSize)
{
    FILE *File = fopen("smbios.bin", "rb");
    long Length;

    if (Provider != 0x52534D42 || File == NULL) /* 'RSMB' */
    {
        if (File)
            fclose(File);
        LastError = 2;
        return 0;
    }
    fseek(File, 0, SEEK_END);
    Length = ftell(File);
    if (Buffer == NULL || BufferSize < Length + 8)
    {
        fclose(File);
        LastError = 122; /* ERROR_INSUFFICIENT_BUFFER */
        return (uint32_t)Length + 8;
    }
    /* RawSMBIOSData: Used20CallingMethod, SMBIOSMajorVersion 3, SMBIOSMinorVersion 0, DmiRevision, Length */
    Buffer[0] = 0; Buffer[1] = 3; Buffer[2] = 0; Buffer[3] = 0;
    memcpy(Buffer + 4, &(uint32_t){ (uint32_t)Length }, 4);
    fseek(File, 0, SEEK_SET);
    Length = (long)fread(Buffer + 8, 1, Length, File);
    fclose(File);
    return (uint32_t)Length + 8;
}

void *FindFirstVolume(char *VolumeName, uint32_t BufferLength)
{
    if (LoadVolumes() < 2)
    {
        LastError = 18; /* ERROR_NO_MORE_FILES */
        return (void *)(intptr_t)-1;
    }
    snprintf(VolumeName, BufferLength, "%s", Cell(1, "DeviceID"));
    NextVolume = 2;
    return (void *)(intptr_t)1;
}

int FindNextVolume(void *FindVolumeHandle, char *VolumeName, uint32_t BufferLength)
{
    if (LoadVolumes() <= NextVolume)
    {
        LastError = 18;
        return 0;
    }
    snprintf(VolumeName, BufferLength, "%s", Cell(NextVolume++, "DeviceID"));
    return 1;
}

int FindVolumeClose(void *FindVolumeHandle)
{
    return 1;
}

int GetVolumeInformation(const char *RootPathName, char *VolumeNameBuffer, int VolumeNameSize,
    uint32_t *SerialNumber, uint32_t *MaximumComponentLength, uint32_t *FileSystemFlags,
    char *FileSystemNameBuffer, int FileSystemNameSize)
{
    int Row = FindVolumeRow(RootPathName);
    if (Row == 0)
        return 0;
    snprintf(VolumeNameBuffer, VolumeNameSize, "%s", Cell(Row, "Label"));
    snprintf(FileSystemNameBuffer, FileSystemNameSize, "%s", Cell(Row, "FileSystem"));
    return 1;
}

int GetVolumePathNamesForVolumeNameW(const uint16_t *VolumeName, uint16_t *VolumePathNames,
    uint32_t BufferLength, uint32_t *ReturnLength)
{
    char Name[CELL_SIZE];
    const char *Letter;
    int Row, Length = 0;

    for (int i = 0; i + 1 < CELL_SIZE && VolumeName[i]; i++)
        Name[Length++] = (char)VolumeName[i];
    Name[Length] = 0;
    if ((Row = FindVolumeRow(Name)) == 0)
        return 0;
    Letter = Cell(Row, "DriveLetter");
    *ReturnLength = Letter[0] ? 5 : 1;
    if (BufferLength < *ReturnLength)
    {
        LastError = 234; /* ERROR_MORE_DATA */
        return 0;
    }
    /* a list of paths, each NUL-terminated, closed by one more NUL: "E:\" NUL NUL, or NUL alone */
    Length = 0;
    if (Letter[0])
    {
        VolumePathNames[Length++] = (uint16_t)Letter[0];
        VolumePathNames[Length++] = ':';
        VolumePathNames[Length++] = '\\';
        VolumePathNames[Length++] = 0;
    }
    VolumePathNames[Length] = 0;
    return 1;
}

uint32_t GetDriveType(const char *RootPathName)
{
    int Row = FindVolumeRow(RootPathName);
    return (Row && Cell(Row, "DriveType")[0]) ? (uint32_t)atoi(Cell(Row, "DriveType")) : 1; /* DRIVE_NO_ROOT_DIR */
}

int SetVolumeLabel(const char *RootPathName, const char *VolumeName)
{
    int Row = FindVolumeRow(RootPathName);
    if (Row == 0)
        return 0;
    snprintf(Cell(Row, "Label"), CELL_SIZE, "%s", VolumeName ? VolumeName : "");
    SaveVolumes();
    return 1;
}

int GetLogicalDrives(void)
{
    int Drives = 0;
    LoadVolumes();
    for (int Row = 1; Row < Rows; Row++)
    {
        const char *Letter = Cell(Row, "DriveLetter");
        if (Letter[0] >= 'A' && Letter[0] <= 'Z')
            Drives |= 1 << (Letter[0] - 'A');
    }
    return Drives;
}

int SetVolumeMountPoint(const char *VolumeMountPoint, const char *VolumeName)
{
    int Row = FindVolumeRow(VolumeName);
    if (Row == 0)
        return 0;
    if (IsDriveRoot(VolumeMountPoint))
    {
        snprintf(Cell(Row, "DriveLetter"), CELL_SIZE, "%.2s", VolumeMountPoint);
        SaveVolumes();
    }
    LastError = 0;
    return 1;
}

int DeleteVolumeMountPoint(const char *VolumeMountPoint)
{
    if (IsDriveRoot(VolumeMountPoint))
    {
        int Row = FindVolumeRow(VolumeMountPoint);
        if (Row == 0)
            return 0;
        Cell(Row, "DriveLetter")[0] = 0;
        SaveVolumes();
    }
    return 1;
}

uint32_t GetLastError(void)
{
    return LastError;
}

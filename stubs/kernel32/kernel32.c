/*
 * Stand-in for the two kernel32.dll calls that Chartroom.Core's FileIdentity makes, so the Core
 * runs off Windows. Linux has no short names, so GetLongPathNameW hands the path back unchanged;
 * GetFileInformationByHandle gives the device as the volume serial and the inode as the file index.
 */
#include <stdint.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { uint32_t low, high; } FILETIME;

/* The layout FileIdentity.cs declares for BY_HANDLE_FILE_INFORMATION. */
typedef struct {
    uint32_t FileAttributes;
    FILETIME CreationTime, LastAccessTime, LastWriteTime;
    uint32_t VolumeSerialNumber;
    uint32_t FileSizeHigh, FileSizeLow;
    uint32_t NumberOfLinks;
    uint32_t FileIndexHigh, FileIndexLow;
} BY_HANDLE_FILE_INFORMATION;

/* Win32 rules: the length copied without its terminator, or, when the buffer is too small,
   the size needed with it. */
uint32_t GetLongPathNameW(const uint16_t *shortPath, uint16_t *longPath, uint32_t bufferLength)
{
    uint32_t len = 0;
    if (shortPath == 0) return 0;
    while (shortPath[len] != 0) len++;
    if (len + 1 > bufferLength) return len + 1;
    memcpy(longPath, shortPath, (len + 1) * sizeof(uint16_t));
    return len;
}

/* The handle .NET passes on Linux is the file descriptor. */
int32_t GetFileInformationByHandle(intptr_t handle, BY_HANDLE_FILE_INFORMATION *info)
{
    struct stat st;
    if (fstat((int)handle, &st) != 0) return 0;
    memset(info, 0, sizeof *info);
    info->VolumeSerialNumber = (uint32_t)st.st_dev;
    info->FileIndexHigh = (uint32_t)((uint64_t)st.st_ino >> 32);
    info->FileIndexLow = (uint32_t)st.st_ino;
    return 1;
}

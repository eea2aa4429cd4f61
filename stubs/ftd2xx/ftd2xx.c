/*
 * STAND-IN for FTDI's native D2XX driver (ftd2xx.dll, which Mono looks for as libftd2xx.so) and
 * its chip-ID library (ftchipid.dll, libftchipid.so), built from this one file under both names.
 * See the README. Only the functions USBPort calls are here. They report
 * one USB device and bridge it to the serial line named by the environment variable
 * FTD2XX_DEVICE, where stubs/HandyCAN3Device answers as the unit behind the adapter.
 */
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

#define FT_OK 0
#define FT_INVALID_HANDLE 1
#define FT_DEVICE_NOT_FOUND 2
#define FT_IO_ERROR 4
#define FT_INVALID_PARAMETER 6

#define FT_LIST_NUMBER_ONLY 0x80000000u
#define FT_LIST_BY_INDEX 0x40000000u
#define FT_OPEN_BY_SERIAL_NUMBER 1u
#define FT_OPEN_BY_DESCRIPTION 2u

#define FT_PURGE_RX 1u
#define FT_PURGE_TX 2u

static const char *serial_number = "QA000001";
static const char *description = "FT232R USB UART";

/* A handle is the file descriptor plus one, so that 0 stays the invalid handle. */
static int fd_of(uint32_t handle)
{
    return handle == 0 ? -1 : (int)handle - 1;
}

uint32_t FT_ListDevices(void *arg1, void *arg2, uint32_t flags)
{
    if (flags & FT_LIST_NUMBER_ONLY)
    {
        *(uint32_t *)arg1 = 1;
        return FT_OK;
    }
    if ((flags & FT_LIST_BY_INDEX) && (uint32_t)(uintptr_t)arg1 == 0)
    {
        strcpy((char *)arg2, (flags & FT_OPEN_BY_DESCRIPTION) ? description : serial_number);
        return FT_OK;
    }
    return FT_DEVICE_NOT_FOUND;
}

uint32_t FT_OpenEx(void *arg, uint32_t flags, uint32_t *handle)
{
    const char *wanted = (flags & FT_OPEN_BY_DESCRIPTION) ? description : serial_number;
    const char *path = getenv("FTD2XX_DEVICE");
    struct termios tio;
    int fd;

    *handle = 0;
    if (path == NULL || strcmp((const char *)arg, wanted) != 0)
        return FT_DEVICE_NOT_FOUND;
    fd = open(path, O_RDWR | O_NOCTTY);
    if (fd < 0)
        return FT_DEVICE_NOT_FOUND;
    if (tcgetattr(fd, &tio) == 0)
    {
        cfmakeraw(&tio);
        tcsetattr(fd, TCSANOW, &tio);
    }
    *handle = (uint32_t)fd + 1;
    return FT_OK;
}

uint32_t FT_Close(uint32_t handle)
{
    if (fd_of(handle) < 0)
        return FT_INVALID_HANDLE;
    close(fd_of(handle));
    return FT_OK;
}

uint32_t FT_Write(uint32_t handle, const void *buffer, uint32_t count, uint32_t *written)
{
    ssize_t n;

    *written = 0;
    if (fd_of(handle) < 0)
        return FT_INVALID_HANDLE;
    while (*written < count)
    {
        n = write(fd_of(handle), (const char *)buffer + *written, count - *written);
        if (n <= 0)
            return FT_IO_ERROR;
        *written += (uint32_t)n;
    }
    return FT_OK;
}

uint32_t FT_Read(uint32_t handle, void *buffer, uint32_t count, uint32_t *read_count)
{
    ssize_t n;

    *read_count = 0;
    if (fd_of(handle) < 0)
        return FT_INVALID_HANDLE;
    n = read(fd_of(handle), buffer, count);
    if (n < 0)
        return FT_IO_ERROR;
    *read_count = (uint32_t)n;
    return FT_OK;
}

uint32_t FT_GetQueueStatus(uint32_t handle, uint32_t *waiting)
{
    int n = 0;

    *waiting = 0;
    if (fd_of(handle) < 0)
        return FT_INVALID_HANDLE;
    if (ioctl(fd_of(handle), FIONREAD, &n) < 0)
        return FT_IO_ERROR;
    *waiting = (uint32_t)n;
    return FT_OK;
}

uint32_t FT_Purge(uint32_t handle, uint32_t mask)
{
    if (fd_of(handle) < 0)
        return FT_INVALID_HANDLE;
    if ((mask & FT_PURGE_RX) && (mask & FT_PURGE_TX))
        tcflush(fd_of(handle), TCIOFLUSH);
    else if (mask & FT_PURGE_RX)
        tcflush(fd_of(handle), TCIFLUSH);
    else if (mask & FT_PURGE_TX)
        tcflush(fd_of(handle), TCOFLUSH);
    return FT_OK;
}

/* Settings and lines a pseudo-terminal has no use for are accepted on an open handle. */
static uint32_t accept_open(uint32_t handle)
{
    return fd_of(handle) < 0 ? FT_INVALID_HANDLE : FT_OK;
}

uint32_t FT_ResetDevice(uint32_t handle) { return accept_open(handle); }
uint32_t FT_SetLatencyTimer(uint32_t handle, uint8_t timer) { return accept_open(handle); }
uint32_t FT_SetDataCharacteristics(uint32_t handle, uint8_t bits, uint8_t stop, uint8_t parity) { return accept_open(handle); }
uint32_t FT_SetBaudRate(uint32_t handle, uint32_t baud) { return accept_open(handle); }
uint32_t FT_SetDtr(uint32_t handle) { return accept_open(handle); }
uint32_t FT_ClrDtr(uint32_t handle) { return accept_open(handle); }
uint32_t FT_EE_Program(uint32_t handle, void *data) { return accept_open(handle); }

/* The chip ID is derived from the serial number, so it is the same on every open. */
uint32_t FTID_GetChipIDFromHandle(uint32_t handle, uint64_t *chip_id)
{
    uint64_t id = 0;
    const char *c;

    if (fd_of(handle) < 0)
        return 1;
    for (c = serial_number; *c; c++)
        id = id * 31 + (uint8_t)*c;
    *chip_id = id & 0xFFFFFFFFu;
    return 0;
}

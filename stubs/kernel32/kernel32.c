/* Stand-in for the three kernel32 calls that Teldera.Utility.NativeFunctions declares, for a
 * machine without Windows. Built into libkernel32.so and loaded with LD_PRELOAD, so that Mono
 * finds CreateFile, WriteFile and CloseHandle in the process. The pipe \\.\pipe\NAME is the FIFO
 * /tmp/NAME; as on Windows, opening it with no listener gives an invalid handle (-1). */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

static const char PIPE_PREFIX[] = "\\\\.\\pipe\\";

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security,
                    uint32_t disposition, uint32_t flags, void *template_file)
{
    char path[4096];
    size_t prefix_length = strlen(PIPE_PREFIX);
    if (strncmp(name, PIPE_PREFIX, prefix_length) != 0)
        return -1;
    snprintf(path, sizeof path, "/tmp/%s", name + prefix_length);

    /* Without a reader, a non-blocking open of a FIFO for writing fails at once. */
    int fd = open(path, O_WRONLY | O_NONBLOCK);
    if (fd < 0)
        return -1;
    fcntl(fd, F_SETFL, fcntl(fd, F_GETFL) & ~O_NONBLOCK);
    return fd;
}

int32_t WriteFile(intptr_t file, const void *buffer, int32_t count, int32_t *written,
                  void *overlapped)
{
    ssize_t result = write((int)file, buffer, (size_t)count);
    *written = result < 0 ? 0 : (int32_t)result;
    return result == count;
}

int32_t CloseHandle(intptr_t file)
{
    return close((int)file) == 0;
}

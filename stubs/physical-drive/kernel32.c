/*
 * Stand-in for kernel32's DeviceIoControl, which Windows gives and this machine has not: only that
 * function, and only the three IOCTLs DiskQuery sends. The handle is a file descriptor; the answers
 * come from the regular file or block device behind it. A drive is the file "\\.\PhysicalDriveN"
 * in the working folder (a symlink to an image file or to a block device works too).
 *
 * Built by .ci/run and README: cc -shared -fPIC -o build/libkernel32.dll.so kernel32.c
 * and found through LD_LIBRARY_PATH=stubs/physical-drive/build.
 */
#include <errno.h>
#include <linux/fs.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

#define IOCTL_DISK_GET_LENGTH_INFO 0x0007405C
#define IOCTL_STORAGE_QUERY_PROPERTY 0x002D1400
#define STORAGE_DEVICE_PROPERTY 0
#define STORAGE_ACCESS_ALIGNMENT_PROPERTY 6
#define DESCRIPTOR_HEADER 40

static int fail(int error) { errno = error; return 0; }

/* Length of the file or block device. */
static int length_of(int fd, const struct stat *st, int64_t *length)
{
    uint64_t size;
    if (S_ISREG(st->st_mode)) { *length = st->st_size; return 1; }
    if (S_ISBLK(st->st_mode) && ioctl(fd, BLKGETSIZE64, &size) == 0) { *length = (int64_t)size; return 1; }
    return 0;
}

/* Reads /sys/dev/block/MAJ:MIN/<name> into buf, trimmed; empty when the device does not tell. */
static void sys_attribute(const struct stat *st, const char *name, char *buf, size_t size)
{
    char path[256];
    snprintf(path, sizeof path, "/sys/dev/block/%u:%u/%s", major(st->st_rdev), minor(st->st_rdev), name);
    buf[0] = 0;
    FILE *f = fopen(path, "r");
    if (!f) return;
    if (!fgets(buf, (int)size, f)) buf[0] = 0;
    fclose(f);
    for (size_t n = strlen(buf); n > 0 && (buf[n - 1] == '\n' || buf[n - 1] == ' '); n--) buf[n - 1] = 0;
}

/* Appends a string after the descriptor header; returns its offset, or 0 when it is empty or does not fit. */
static uint32_t put_string(uint8_t *out, uint32_t size, uint32_t *used, const char *text)
{
    size_t n = strlen(text);
    if (n == 0 || *used + n + 1 > size) return 0;
    uint32_t at = *used;
    memcpy(out + at, text, n + 1);
    *used += (uint32_t)(n + 1);
    return at;
}

int DeviceIoControl(intptr_t handle, uint32_t code, const void *in, uint32_t in_size,
                    void *out, uint32_t out_size, uint32_t *returned, void *overlapped)
{
    (void)overlapped;
    int fd = (int)handle;
    struct stat st;
    if (returned) *returned = 0;
    if (fstat(fd, &st) != 0) return 0;

    if (code == IOCTL_DISK_GET_LENGTH_INFO)
    {
        int64_t length;
        if (out_size < 8) return fail(EINVAL);
        if (!length_of(fd, &st, &length)) return fail(ENOTTY);
        memcpy(out, &length, 8);
        *returned = 8;
        return 1;
    }
    if (code != IOCTL_STORAGE_QUERY_PROPERTY || in_size < 4) return fail(EINVAL);

    int32_t property;
    memcpy(&property, in, 4);
    if (property == STORAGE_ACCESS_ALIGNMENT_PROPERTY)
    {
        /* An image file has the 512-byte sectors images are made of; a block device says its own. */
        uint32_t d[7] = { 28, 28, 64, 0, 512, 512, 0 };
        int logical;
        unsigned int physical;
        if (S_ISBLK(st.st_mode))
        {
            if (ioctl(fd, BLKSSZGET, &logical) != 0 || ioctl(fd, BLKPBSZGET, &physical) != 0) return 0;
            d[4] = (uint32_t)logical;
            d[5] = physical;
        }
        else if (!S_ISREG(st.st_mode)) return fail(ENOTTY);
        if (out_size < sizeof d) return fail(EINVAL);
        memcpy(out, d, sizeof d);
        *returned = sizeof d;
        return 1;
    }
    if (property == STORAGE_DEVICE_PROPERTY)
    {
        /* Only a device can describe itself; an image file can't answer, as on Windows. */
        if (!S_ISBLK(st.st_mode)) return fail(EINVAL);
        if (out_size < DESCRIPTOR_HEADER) return fail(EINVAL);
        char vendor[128], model[128], rev[128], serial[128], removable[16];
        sys_attribute(&st, "device/vendor", vendor, sizeof vendor);
        sys_attribute(&st, "device/model", model, sizeof model);
        sys_attribute(&st, "device/rev", rev, sizeof rev);
        sys_attribute(&st, "device/serial", serial, sizeof serial);
        sys_attribute(&st, "removable", removable, sizeof removable);
        if (!vendor[0] && !model[0]) return fail(EINVAL);
        uint8_t *o = out;
        uint32_t used = DESCRIPTOR_HEADER, offsets[4];
        memset(o, 0, DESCRIPTOR_HEADER);
        offsets[0] = put_string(o, out_size, &used, vendor);
        offsets[1] = put_string(o, out_size, &used, model);
        offsets[2] = put_string(o, out_size, &used, rev);
        offsets[3] = put_string(o, out_size, &used, serial);
        uint32_t version = DESCRIPTOR_HEADER, bus = 0; /* bus type unknown */
        memcpy(o, &version, 4);
        memcpy(o + 4, &used, 4);
        o[10] = removable[0] == '1';
        memcpy(o + 12, offsets, sizeof offsets);
        memcpy(o + 28, &bus, 4);
        *returned = used;
        return 1;
    }
    return fail(EINVAL);
}

/* Stand-in for FTDI's D2XX driver (libftd2xx.so) with battery chargers attached.
 * Each file "*.charger" in the folder named by FTD2XX_DEVICES is one charger (device 0, 1, ...
 * in name order). The charger answers the bootloader frames E V P L X B D W G, checks each
 * frame's CRC-32, keeps programming mode, and keeps its flash and EEPROM in the .charger file.
 * Only the driver calls that FTDIAccess makes are here. */
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint32_t FT_STATUS;
typedef uint32_t DWORD;

enum { FT_OK = 0, FT_INVALID_HANDLE = 1, FT_DEVICE_NOT_FOUND = 2 };
#define FT_LIST_NUMBER_ONLY 0x80000000u
#define FT_OPEN_BY_SERIAL_NUMBER 1u
#define FT_PURGE_RX 1u

#define MAX_DEVICES 16
#define DESC_OFF 0
#define SERIAL_OFF 64
#define ANSWER_OFF 80
#define VLEN_OFF 82
#define VERSION_OFF 84
#define VERSION_MAX 428
#define FLASH_OFF 512
#define FLASH_SIZE 32768
#define EEPROM_OFF (FLASH_OFF + FLASH_SIZE)
#define EEPROM_SIZE 1024
#define FILE_SIZE (EEPROM_OFF + EEPROM_SIZE)
#define PAGE_SIZE 128
#define MAX_CHUNK 32
#define QUEUE_SIZE 4096
#define MAGIC 0x43484752u

enum { ST_OK = 0, ST_CHECKSUM = 1, ST_NO_PROG_MODE = 3, ST_ADDRESS = 4, ST_PAGE = 5, ST_COUNT = 6 };

typedef struct {
    uint32_t magic;
    char path[4096];
    unsigned char image[FILE_SIZE];
    int programming;
    unsigned char method, key;
    unsigned char queue[QUEUE_SIZE];
    DWORD queued;
    pthread_mutex_t lock;
} charger;

static int by_name(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/* Fills paths with the .charger files in name order; returns how many. */
static int list_chargers(char paths[MAX_DEVICES][4096])
{
    const char *dir = getenv("FTD2XX_DEVICES");
    char *names[MAX_DEVICES];
    int n = 0;
    if (dir == NULL || *dir == 0)
        return 0;
    DIR *d = opendir(dir);
    if (d == NULL)
        return 0;
    struct dirent *e;
    while ((e = readdir(d)) != NULL && n < MAX_DEVICES) {
        size_t len = strlen(e->d_name);
        if (len > 8 && strcmp(e->d_name + len - 8, ".charger") == 0)
            names[n++] = strdup(e->d_name);
    }
    closedir(d);
    qsort(names, n, sizeof names[0], by_name);
    for (int i = 0; i < n; i++) {
        snprintf(paths[i], 4096, "%s/%s", dir, names[i]);
        free(names[i]);
    }
    return n;
}

/* Reads a whole .charger file; a short file leaves flash and EEPROM blank (0xFF). */
static int load(const char *path, unsigned char *image)
{
    FILE *f = fopen(path, "rb");
    if (f == NULL)
        return 0;
    memset(image, 0, FLASH_OFF);
    memset(image + FLASH_OFF, 0xFF, FILE_SIZE - FLASH_OFF);
    size_t got = fread(image, 1, FILE_SIZE, f);
    fclose(f);
    return got >= VERSION_OFF;
}

static void save(charger *c, int offset, int length)
{
    FILE *f = fopen(c->path, "r+b");
    if (f == NULL)
        return;
    fseek(f, offset, SEEK_SET);
    fwrite(c->image + offset, 1, length, f);
    fclose(f);
}

static uint32_t crc32(const unsigned char *p, size_t n)
{
    static uint32_t table[256];
    if (table[1] == 0)
        for (uint32_t i = 0; i < 256; i++) {
            uint32_t r = i;
            for (int k = 0; k < 8; k++)
                r = (r & 1) ? (r >> 1) ^ 0xEDB88320u : r >> 1;
            table[i] = r;
        }
    uint32_t crc = 0xFFFFFFFFu;
    for (size_t i = 0; i < n; i++)
        crc = table[(crc ^ p[i]) & 0xFF] ^ (crc >> 8);
    return crc ^ 0xFFFFFFFFu;
}

static uint32_t big_endian(const unsigned char *p, int n)
{
    uint32_t v = 0;
    for (int i = 0; i < n; i++)
        v = (v << 8) | p[i];
    return v;
}

/* Queues a reply: the letter in lower case, the payload, then the CRC-32 over both. */
static void reply(charger *c, char letter, const unsigned char *payload, int length)
{
    unsigned char frame[1 + VERSION_MAX + 4];
    frame[0] = (unsigned char)(letter | 0x20);
    memcpy(frame + 1, payload, length);
    uint32_t crc = crc32(frame, 1 + length);
    for (int i = 0; i < 4; i++)
        frame[1 + length + i] = (unsigned char)(crc >> (24 - 8 * i));
    int total = 1 + length + 4;
    if (c->queued + total <= QUEUE_SIZE) {
        memcpy(c->queue + c->queued, frame, total);
        c->queued += total;
    }
}

static void status(charger *c, char letter, unsigned char st)
{
    reply(c, letter, &st, 1);
}

/* A memory command: address (4) and count (2), and for B and W the data after them. */
static void memory(charger *c, const unsigned char *f, DWORD n, unsigned char *mem, int offset, int size, int writes, int page)
{
    char letter = (char)f[0];
    if (n < 11) {
        status(c, letter, ST_COUNT);
        return;
    }
    uint32_t address = big_endian(f + 1, 4);
    uint32_t count = big_endian(f + 5, 2);
    if (!c->programming) {
        status(c, letter, ST_NO_PROG_MODE);
        return;
    }
    if (page ? count != PAGE_SIZE : (count == 0 || count > MAX_CHUNK)) {
        status(c, letter, ST_COUNT);
        return;
    }
    if (writes && n != 7 + count + 4) {
        status(c, letter, ST_COUNT);
        return;
    }
    if (address + count > (uint32_t)size) {
        status(c, letter, ST_ADDRESS);
        return;
    }
    if (page && address % PAGE_SIZE != 0) {
        status(c, letter, ST_PAGE);
        return;
    }
    if (writes) {
        memcpy(mem + address, f + 7, count);
        save(c, offset + address, count);
        status(c, letter, ST_OK);
    } else {
        reply(c, letter, mem + address, count);
    }
}

static void command(charger *c, const unsigned char *f, DWORD n)
{
    unsigned char answer = c->image[ANSWER_OFF];
    if (answer == 0xFF || n < 5)
        return;
    char letter = (char)f[0];
    if (crc32(f, n - 4) != big_endian(f + n - 4, 4)) {
        status(c, letter, ST_CHECKSUM);
        return;
    }
    unsigned char *flash = c->image + FLASH_OFF, *eeprom = c->image + EEPROM_OFF;
    int vlen = c->image[VLEN_OFF] | (c->image[VLEN_OFF + 1] << 8);
    switch (letter) {
    case 'E': status(c, letter, answer); break;
    case 'V': reply(c, letter, c->image + VERSION_OFF, vlen > VERSION_MAX ? VERSION_MAX : vlen); break;
    case 'P':
        if (n != 7) {
            status(c, letter, ST_COUNT);
            break;
        }
        c->method = f[1];
        c->key = f[2];
        c->programming = 1;
        status(c, letter, ST_OK);
        break;
    case 'L': c->programming = 0; status(c, letter, ST_OK); break;
    case 'X': status(c, letter, ST_OK); break;
    case 'B': memory(c, f, n, flash, FLASH_OFF, FLASH_SIZE, 1, 1); break;
    case 'D': memory(c, f, n, flash, FLASH_OFF, FLASH_SIZE, 0, 0); break;
    case 'W': memory(c, f, n, eeprom, EEPROM_OFF, EEPROM_SIZE, 1, 0); break;
    case 'G': memory(c, f, n, eeprom, EEPROM_OFF, EEPROM_SIZE, 0, 0); break;
    default: break;
    }
}

static charger *valid(void *h)
{
    charger *c = (charger *)h;
    return (c != NULL && c->magic == MAGIC) ? c : NULL;
}

FT_STATUS FT_ListDevices(void *arg1, void *arg2, DWORD flags)
{
    char paths[MAX_DEVICES][4096];
    int n = list_chargers(paths);
    if (flags & FT_LIST_NUMBER_ONLY) {
        *(DWORD *)arg1 = (DWORD)n;
        return FT_OK;
    }
    DWORD index = (DWORD)(uintptr_t)arg1;
    unsigned char image[FILE_SIZE];
    if (index >= (DWORD)n || !load(paths[index], image))
        return FT_DEVICE_NOT_FOUND;
    if (flags & FT_OPEN_BY_SERIAL_NUMBER) {
        memcpy(arg2, image + SERIAL_OFF, 16);
        ((char *)arg2)[16] = 0;
    } else {
        memcpy(arg2, image + DESC_OFF, 64);
        ((char *)arg2)[63] = 0;
    }
    return FT_OK;
}

FT_STATUS FT_Open(int device, void **handle)
{
    char paths[MAX_DEVICES][4096];
    int n = list_chargers(paths);
    if (device < 0 || device >= n)
        return FT_DEVICE_NOT_FOUND;
    charger *c = calloc(1, sizeof(charger));
    if (c == NULL || !load(paths[device], c->image)) {
        free(c);
        return FT_DEVICE_NOT_FOUND;
    }
    strcpy(c->path, paths[device]);
    c->magic = MAGIC;
    pthread_mutex_init(&c->lock, NULL);
    *handle = c;
    return FT_OK;
}

FT_STATUS FT_Close(void *h)
{
    charger *c = valid(h);
    if (c == NULL)
        return FT_INVALID_HANDLE;
    c->magic = 0;
    pthread_mutex_destroy(&c->lock);
    free(c);
    return FT_OK;
}

FT_STATUS FT_Write(void *h, void *buffer, DWORD count, DWORD *written)
{
    charger *c = valid(h);
    if (c == NULL)
        return FT_INVALID_HANDLE;
    pthread_mutex_lock(&c->lock);
    command(c, (const unsigned char *)buffer, count);
    pthread_mutex_unlock(&c->lock);
    *written = count;
    return FT_OK;
}

FT_STATUS FT_Read(void *h, void *buffer, DWORD count, DWORD *got)
{
    charger *c = valid(h);
    if (c == NULL)
        return FT_INVALID_HANDLE;
    pthread_mutex_lock(&c->lock);
    DWORD n = count < c->queued ? count : c->queued;
    memcpy(buffer, c->queue, n);
    memmove(c->queue, c->queue + n, c->queued - n);
    c->queued -= n;
    pthread_mutex_unlock(&c->lock);
    *got = n;
    return FT_OK;
}

FT_STATUS FT_GetQueueStatus(void *h, DWORD *queued)
{
    charger *c = valid(h);
    if (c == NULL)
        return FT_INVALID_HANDLE;
    pthread_mutex_lock(&c->lock);
    *queued = c->queued;
    pthread_mutex_unlock(&c->lock);
    return FT_OK;
}

FT_STATUS FT_Purge(void *h, DWORD mask)
{
    charger *c = valid(h);
    if (c == NULL)
        return FT_INVALID_HANDLE;
    pthread_mutex_lock(&c->lock);
    if (mask & FT_PURGE_RX)
        c->queued = 0;
    pthread_mutex_unlock(&c->lock);
    return FT_OK;
}

/* Resets the USB chip: what it had received is dropped; the charger keeps its state. */
FT_STATUS FT_ResetDevice(void *h)
{
    return FT_Purge(h, FT_PURGE_RX);
}

/* The line settings: nothing here depends on them. */
FT_STATUS FT_SetBaudRate(void *h, DWORD baud)
{
    return valid(h) ? FT_OK : FT_INVALID_HANDLE;
}

FT_STATUS FT_SetDataCharacteristics(void *h, unsigned char word_length, unsigned char stop_bits, unsigned char parity)
{
    return valid(h) ? FT_OK : FT_INVALID_HANDLE;
}

FT_STATUS FT_SetFlowControl(void *h, unsigned short flow, unsigned char xon, unsigned char xoff)
{
    return valid(h) ? FT_OK : FT_INVALID_HANDLE;
}

FT_STATUS FT_SetTimeouts(void *h, DWORD read_timeout, DWORD write_timeout)
{
    return valid(h) ? FT_OK : FT_INVALID_HANDLE;
}

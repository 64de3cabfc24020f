/*
 * Stand-in for the tuner server's native library MCConfigProvider.dll (built with the soname
 * MCConfigProvider.dll so the add-in's name-only imports bind to it once LoadLibrary loaded it).
 * Its data are files in the folder it is loaded from, which a user edits:
 *   channels.xml            the channel configuration (<sources><source Name= SAT=><channel>...)
 *   epg/<frequency>.id      a channel's epg id;  epg/<frequency>.xml  its dvblink_epg guide
 *   pin                     the parental PIN
 *   epg_channels_request    present while the server asks for the EPG channel list
 * State it keeps there: default_recorder, parental_lock (present when set) and
 * epg_channels.xml (the EPG channel list it was sent).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static void data_path(char *out, size_t size, const char *name)
{
    Dl_info info;
    dladdr((void *)data_path, &info);
    const char *slash = strrchr(info.dli_fname, '/');
    int dir = slash ? (int)(slash - info.dli_fname) : 1;
    snprintf(out, size, "%.*s/%s", dir, slash ? info.dli_fname : ".", name);
}

/* The whole file, zero-terminated, or NULL; *length excludes the terminator. */
static char *read_file(const char *name, int *length)
{
    char path[4096];
    data_path(path, sizeof path, name);
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *data = malloc(n + 1);
    n = (long)fread(data, 1, n, f);
    fclose(f);
    data[n] = 0;
    *length = (int)n;
    return data;
}

static int exists(const char *name)
{
    char path[4096];
    data_path(path, sizeof path, name);
    return access(path, F_OK) == 0;
}

static void set_flag(const char *name, int on)
{
    char path[4096];
    data_path(path, sizeof path, name);
    if (on) {
        FILE *f = fopen(path, "w");
        if (f)
            fclose(f);
    } else {
        unlink(path);
    }
}

/* Copies text with its terminator when it fits; *size gets the size needed. */
static int fill(const char *text, int length, unsigned char *buf, int *size)
{
    int needed = length + 1;
    int fits = buf != NULL && *size >= needed;
    if (fits)
        memcpy(buf, text, needed);
    *size = needed;
    return fits;
}

/* Positive when filled, negative with the size needed when the buffer is short, 0 when no sources run. */
int GetChannelConfiguration(unsigned char *config, int *size)
{
    int length;
    char *xml = read_file("channels.xml", &length);
    if (!xml)
        return 0;
    int result = fill(xml, length, config, size) ? 1 : -1;
    free(xml);
    return result;
}

/* With short (or null) buffers: negative with both sizes when the channel has guide data; then 1 when filled. */
int GetChannelEPGInformation(int channel, unsigned char *epgId, int *epgIdSize, unsigned char *epgInfo, int *epgInfoSize)
{
    char name[64];
    int idLength, infoLength = 0;
    snprintf(name, sizeof name, "epg/%d.id", channel);
    char *id = read_file(name, &idLength);
    if (!id)
        return 0;
    while (idLength > 0 && (id[idLength - 1] == '\n' || id[idLength - 1] == '\r'))
        id[--idLength] = 0;
    snprintf(name, sizeof name, "epg/%d.xml", channel);
    char *info = read_file(name, &infoLength);
    int filled = fill(id, idLength, epgId, epgIdSize);
    filled = fill(info ? info : "", infoLength, epgInfo, epgInfoSize) && filled;
    free(id);
    free(info);
    return filled ? 1 : -1;
}

int IsEPGChannelDataNeeded(void)
{
    return exists("epg_channels_request") ? 1 : 0;
}

/* Keeps the zero-terminated list it is sent and stops asking. */
int SendEPGChannelData(const char *services)
{
    char path[4096];
    data_path(path, sizeof path, "epg_channels.xml");
    FILE *f = fopen(path, "wb");
    if (!f)
        return 0;
    fputs(services, f);
    fclose(f);
    set_flag("epg_channels_request", 0);
    return 1;
}

int SetDefaultRecorder(int reset)
{
    set_flag("default_recorder", !reset);
    return 1;
}

int IsDefaultRecorder(void)
{
    return exists("default_recorder") ? 1 : 0;
}

int IsChildProtectionEnabled(void)
{
    return exists("parental_lock") ? 1 : 0;
}

int EnableChildProtection(void)
{
    set_flag("parental_lock", 1);
    return 1;
}

/* Unlocks only for the PIN in the file pin; the code comes as zero-terminated UTF-16. */
int DisableChildProtection(const unsigned short *code)
{
    int length;
    char *pin = read_file("pin", &length);
    if (!pin)
        return 0;
    while (length > 0 && (pin[length - 1] == '\n' || pin[length - 1] == '\r'))
        pin[--length] = 0;
    int i = 0;
    while (i < length && code[i] == (unsigned char)pin[i])
        i++;
    int match = (i == length && code[i] == 0);
    free(pin);
    if (match)
        set_flag("parental_lock", 0);
    return match;
}

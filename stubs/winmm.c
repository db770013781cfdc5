/* 替身（stand-in）：Windows 的 winmm.dll（MCI）在 Linux 上没有。编成 libwinmm.so 放在 Wc3Sound.exe 旁边，
 * Mono 的 DllImport("winmm.dll") 就会找到它。只导出 AudioPlayer 用的 mciSendStringW：
 * open 文件存在就成功、不存在回 275（MCI 的“找不到文件”）；play / stop / close 成功；
 * status 回 length（替身不解码，总是 0）和 mode（按播放、停止记下的状态）。
 * 每条命令都写到 stderr，运行时能看到打开、播放了什么。不出声音。 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_DEVICES 64

typedef unsigned short wchar16; /* Mono 按 UTF-16 传 CharSet.Unicode 的字符串 */

struct device { char alias[128]; char mode[16]; };
static struct device devices[MAX_DEVICES];

/* UTF-16 → UTF-8 */
static void to_utf8(const wchar16 *s, char *out, size_t cap)
{
    size_t n = 0;
    for (; s && *s && n + 4 < cap; s++) {
        unsigned c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
            s++;
        }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

static struct device *find(const char *alias)
{
    for (int i = 0; i < MAX_DEVICES; i++)
        if (devices[i].alias[0] && strcmp(devices[i].alias, alias) == 0) return &devices[i];
    return NULL;
}

/* 答复写回调用方的 UTF-16 缓冲区 */
static void answer(wchar16 *ret, unsigned len, const char *text)
{
    unsigned i = 0;
    if (!ret || len == 0) return;
    for (; text[i] && i + 1 < len; i++) ret[i] = (wchar16)(unsigned char)text[i];
    ret[i] = 0;
}

int mciSendStringW(const wchar16 *command, wchar16 *ret, unsigned retLen, void *hwnd)
{
    char cmd[2048], verb[32] = "", path[1024] = "", alias[128] = "", item[32] = "";
    (void)hwnd;
    to_utf8(command, cmd, sizeof cmd);
    fprintf(stderr, "winmm: %s\n", cmd);
    answer(ret, retLen, "");

    if (strncmp(cmd, "open \"", 6) == 0) {
        const char *end = strchr(cmd + 6, '"');
        const char *as = strstr(cmd, " alias ");
        if (!end || !as) return 263;
        memcpy(path, cmd + 6, (size_t)(end - cmd - 6));
        path[end - cmd - 6] = 0;
        sscanf(as + 7, "%127s", alias);
        FILE *f = fopen(path, "rb");
        if (!f) return 275;
        fclose(f);
        struct device *d = find(alias);
        for (int i = 0; !d && i < MAX_DEVICES; i++)
            if (!devices[i].alias[0]) d = &devices[i];
        if (!d) return 263;
        strcpy(d->alias, alias);
        strcpy(d->mode, "stopped");
        return 0;
    }

    sscanf(cmd, "%31s %127s %31s", verb, alias, item);
    struct device *d = find(alias);
    if (strcmp(verb, "play") == 0) { if (d) strcpy(d->mode, "playing"); return 0; }
    if (strcmp(verb, "stop") == 0) { if (d) strcpy(d->mode, "stopped"); return 0; }
    if (strcmp(verb, "close") == 0) { if (d) d->alias[0] = 0; return 0; }
    if (strcmp(verb, "status") == 0 && d) {
        answer(ret, retLen, strcmp(item, "mode") == 0 ? d->mode : "0");
        return 0;
    }
    return 263; /* MCIERR_INVALID_DEVICE_NAME */
}

/* A stand-in for the four Windows Credential Manager functions that Zyron's CredentialStore calls from advapi32
   (CredWriteW, CredReadW, CredDeleteW, CredFree), so that "Remember login" runs under Mono here; it is not Windows.
   Built as libadvapi32.so, which Mono loads for "advapi32.dll" when its folder is on LD_LIBRARY_PATH.
   It keeps generic credentials (target, user name, secret) in one per-user file, zyron-credentials in $XDG_DATA_HOME
   (else ~/.local/share), where Mono keeps the program's own per-user data too; one line each in
   hex: the target folded to lower case, the user name, the secret. A failing call sets errno to the Windows error
   code, which Mono hands to Marshal.GetLastWin32Error. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

enum { GENERIC = 1, INVALID_PARAMETER = 87, INVALID_FLAGS = 1004, NOT_FOUND = 1168, MAX_BLOB = 5 * 512 };
typedef uint16_t wchar; /* UTF-16, as Mono marshals CharSet.Unicode */
typedef struct {
    uint32_t Flags, Type;
    wchar *TargetName, *Comment;
    uint32_t LastWrittenLow, LastWrittenHigh, CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    wchar *TargetAlias, *UserName;
} CREDENTIALW;

static int fail(int error) { errno = error; return 0; }
static size_t wlen(const wchar *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static char *path(void)
{
    static char file[4096];
    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME") ? getenv("HOME") : ".";
    if (data && data[0]) snprintf(file, sizeof file, "%s", data);
    else { snprintf(file, sizeof file, "%s/.local", home); mkdir(file, 0700); strcat(file, "/share"); }
    mkdir(file, 0700);
    strcat(file, "/zyron-credentials");
    return file;
}

static char *hex(const uint8_t *data, size_t size, int fold)
{
    char *text = malloc(size * 2 + 1);
    for (size_t i = 0; i < size; i++) {
        uint8_t b = data[i];
        if (fold && i % 2 == 0 && data[i + 1] == 0 && b >= 'A' && b <= 'Z') b += 32;
        sprintf(text + i * 2, "%02x", b);
    }
    text[size * 2] = 0;
    return text;
}

static size_t unhex(const char *text, size_t length, uint8_t *out)
{
    for (size_t i = 0; i + 1 < length; i += 2) sscanf(text + i, "%2hhx", &out[i / 2]);
    return length / 2;
}

/* Copies every line of the file but the target's to a new file, adds the given line, and puts it in place.
   Returns whether the target was there; -1 when the file can't be written. */
static int rewrite(const char *key, const char *line)
{
    char temporary[4200], *text = NULL;
    size_t capacity = 0, keyLength = strlen(key);
    int found = 0;
    snprintf(temporary, sizeof temporary, "%s.tmp", path());
    int fd = open(temporary, O_WRONLY | O_CREAT | O_TRUNC, 0600);
    FILE *out = fd < 0 ? NULL : fdopen(fd, "w"), *in = fopen(path(), "r");
    if (!out) { if (in) fclose(in); return -1; }
    while (in && getline(&text, &capacity, in) > 0) {
        if (strncmp(text, key, keyLength) == 0 && text[keyLength] == ' ') found = 1;
        else fputs(text, out);
    }
    if (line) fputs(line, out);
    free(text);
    if (in) fclose(in);
    if (fclose(out) != 0 || rename(temporary, path()) != 0) return -1;
    return found;
}

int CredWriteW(const CREDENTIALW *credential, uint32_t flags)
{
    if (flags) return fail(INVALID_FLAGS);
    if (!credential || credential->Type != GENERIC || !credential->TargetName || !credential->TargetName[0] || credential->CredentialBlobSize > MAX_BLOB)
        return fail(INVALID_PARAMETER);
    char *key = hex((const uint8_t *)credential->TargetName, wlen(credential->TargetName) * 2, 1);
    char *user = hex((const uint8_t *)credential->UserName, wlen(credential->UserName) * 2, 0);
    char *blob = hex(credential->CredentialBlob, credential->CredentialBlobSize, 0);
    char *line;
    int written = asprintf(&line, "%s %s %s\n", key, user, blob) >= 0 && rewrite(key, line) >= 0;
    free(key); free(user); free(blob); if (written) free(line);
    return written ? 1 : fail(errno ? errno : INVALID_PARAMETER);
}

int CredReadW(const wchar *target, uint32_t type, uint32_t flags, CREDENTIALW **credential)
{
    if (flags) return fail(INVALID_FLAGS);
    if (type != GENERIC || !target || !target[0] || !credential) return fail(INVALID_PARAMETER);
    size_t targetLength = wlen(target), capacity = 0, keyLength;
    char *key = hex((const uint8_t *)target, targetLength * 2, 1), *text = NULL;
    keyLength = strlen(key);
    FILE *in = fopen(path(), "r");
    *credential = NULL;
    while (in && !*credential && getline(&text, &capacity, in) > 0) {
        if (strncmp(text, key, keyLength) != 0 || text[keyLength] != ' ') continue;
        char *user = text + keyLength + 1, *blob = strchr(user, ' ');
        if (!blob) continue;
        size_t userHex = (size_t)(blob - user), blobHex = strcspn(++blob, "\n");
        CREDENTIALW *found = calloc(1, sizeof *found + (targetLength + 1) * 2 + userHex / 2 + 2 + blobHex / 2);
        found->Type = GENERIC; found->Persist = 2;
        found->TargetName = (wchar *)(found + 1);
        memcpy(found->TargetName, target, targetLength * 2);
        found->UserName = found->TargetName + targetLength + 1;
        found->CredentialBlob = (uint8_t *)found->UserName + unhex(user, userHex, (uint8_t *)found->UserName) + 2;
        found->CredentialBlobSize = (uint32_t)unhex(blob, blobHex, found->CredentialBlob);
        *credential = found;
    }
    free(text); free(key);
    if (in) fclose(in);
    return *credential ? 1 : fail(NOT_FOUND);
}

int CredDeleteW(const wchar *target, uint32_t type, uint32_t flags)
{
    if (flags) return fail(INVALID_FLAGS);
    if (type != GENERIC || !target || !target[0]) return fail(INVALID_PARAMETER);
    char *key = hex((const uint8_t *)target, wlen(target) * 2, 1);
    int found = rewrite(key, NULL);
    free(key);
    return found > 0 ? 1 : fail(found == 0 ? NOT_FOUND : errno);
}

void CredFree(void *buffer) { free(buffer); }

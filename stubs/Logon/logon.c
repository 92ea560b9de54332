/* Stand-in for the Windows logon API (advapi32 LogonUserW, ImpersonateLoggedOnUser, RevertToSelf;
 * kernel32 CloseHandle) on Linux: a log-on succeeds only for a "user:password" line of the file
 * named by the environment variable LOGON_ACCOUNTS; impersonation changes nothing here.
 * Strings come in as UTF-16, as the Unicode Windows functions take them. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define TOKEN_MAGIC 0x4C4F474Eu

typedef struct { uint32_t magic; } logon_token;

/* UTF-16 to UTF-8; returns a malloc'ed string, or NULL for a NULL input. */
static char *to_utf8(const uint16_t *s)
{
    size_t n = 0, i = 0, o = 0;
    char *r;
    if (!s) return NULL;
    while (s[n]) n++;
    r = malloc(n * 4 + 1);
    if (!r) return NULL;
    while (i < n) {
        uint32_t c = s[i++];
        if (c >= 0xD800 && c < 0xDC00 && i < n && s[i] >= 0xDC00 && s[i] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i++] - 0xDC00);
        if (c < 0x80) r[o++] = (char)c;
        else if (c < 0x800) { r[o++] = (char)(0xC0 | c >> 6); r[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { r[o++] = (char)(0xE0 | c >> 12); r[o++] = (char)(0x80 | (c >> 6 & 0x3F)); r[o++] = (char)(0x80 | (c & 0x3F)); }
        else { r[o++] = (char)(0xF0 | c >> 18); r[o++] = (char)(0x80 | (c >> 12 & 0x3F)); r[o++] = (char)(0x80 | (c >> 6 & 0x3F)); r[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    r[o] = 0;
    return r;
}

static int account_listed(const char *user, const char *password)
{
    const char *path = getenv("LOGON_ACCOUNTS");
    char line[1024];
    int found = 0;
    FILE *f;
    if (!path || !user || !password || !(f = fopen(path, "r"))) return 0;
    while (!found && fgets(line, sizeof line, f)) {
        char *sep = strchr(line, ':');
        line[strcspn(line, "\r\n")] = 0;
        if (!sep) continue;
        *sep = 0;
        found = strcmp(line, user) == 0 && strcmp(sep + 1, password) == 0;
    }
    fclose(f);
    return found;
}

int LogonUserW(const uint16_t *user, const uint16_t *domain, const uint16_t *password,
               uint32_t logonType, uint32_t logonProvider, void **token)
{
    char *u = to_utf8(user), *p = to_utf8(password);
    int ok = account_listed(u, p);
    (void)domain; (void)logonType; (void)logonProvider;
    free(u);
    free(p);
    if (token) *token = NULL;
    if (!ok || !token) return 0;
    logon_token *t = malloc(sizeof *t);
    if (!t) return 0;
    t->magic = TOKEN_MAGIC;
    *token = t;
    return 1;
}

int ImpersonateLoggedOnUser(void *token)
{
    return token && ((logon_token *)token)->magic == TOKEN_MAGIC;
}

int RevertToSelf(void)
{
    return 1;
}

int CloseHandle(void *handle)
{
    if (!handle || ((logon_token *)handle)->magic != TOKEN_MAGIC) return 0;
    ((logon_token *)handle)->magic = 0;
    free(handle);
    return 1;
}

/* Replacement for the two Windows kernel32 INI calls that License declares,
   GetPrivateProfileString and WritePrivateProfileString, built into
   libkernel32.so so that Mono finds DllImport("kernel32") on Linux. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* The whole file as a string, or "" when it is missing. */
static char *slurp(const char *path)
{
    FILE *f = fopen(path, "rb");
    long n = 0;
    char *text;
    if (f && fseek(f, 0, SEEK_END) == 0)
        n = ftell(f), rewind(f);
    text = calloc(n + 1, 1);
    if (f)
        fread(text, 1, n, f), fclose(f);
    return text;
}

/* Sets *line to the line of key in [section] (or NULL) and *end to the end
   of that section (or NULL when the section is missing). */
static void find(char *text, const char *section, const char *key, char **line, char **end)
{
    size_t slen = strlen(section), klen = strlen(key);
    int in = 0;
    char *p = text;
    *line = *end = NULL;
    while (*p)
    {
        size_t len = strcspn(p, "\n");
        if (*p == '[')
            in = strncasecmp(p + 1, section, slen) == 0 && p[slen + 1] == ']';
        else if (in && !*line && strncasecmp(p, key, klen) == 0 && p[klen] == '=')
            *line = p;
        p += len + (p[len] == '\n');
        if (in)
            *end = p;
    }
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
    char *retVal, int size, const char *filePath)
{
    char *text = slurp(filePath), *line, *end;
    const char *val = def;
    size_t len = strlen(def);
    find(text, section, key, &line, &end);
    if (line)
    {
        val = line + strlen(key) + 1;
        len = strcspn(val, "\r\n");
    }
    if (len > (size_t)size - 1)
        len = size - 1;
    memcpy(retVal, val, len);
    retVal[len] = '\0';
    free(text);
    return (int)len;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val,
    const char *filePath)
{
    char *text = slurp(filePath), *line, *end, *at;
    size_t skip = 0;
    FILE *f;
    find(text, section, key, &line, &end);
    at = line ? line : end ? end : text + strlen(text);
    if (line)
        skip = strcspn(line, "\n"), skip += line[skip] == '\n';
    if (!(f = fopen(filePath, "wb")))
        return free(text), 0;
    fwrite(text, 1, at - text, f);
    if (at > text && at[-1] != '\n')
        fputc('\n', f);
    if (!end)
        fprintf(f, "[%s]\n", section);
    fprintf(f, "%s=%s\n", key, val);
    fputs(at + skip, f);
    fclose(f);
    free(text);
    return 1;
}

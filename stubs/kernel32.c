/* Replacement for the Windows kernel32 profile (ini file) functions that IniFile imports, for
 * machines that are not Windows: it does the real work on the file at the given path. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s)) s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

/* Classifies a line: 1 for "[name]", 2 for "name=value", 0 for anything else. */
static int parse(char *line, char **name, char **value)
{
    char *s = trim(line), *e;
    if (*s == '[' && (e = strchr(s, ']'))) {
        *e = 0;
        *name = trim(s + 1);
        return 1;
    }
    if (*s == ';' || !(e = strchr(s, '='))) return 0;
    *e = 0;
    *name = trim(s);
    *value = trim(e + 1);
    return 2;
}

/* Copies the value of key in [section] into out; 0 when the file, section or key is missing. */
static int lookup(const char *section, const char *key, const char *path, char *out, size_t size)
{
    char line[4096], *name, *value;
    int in = 0, found = 0;
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (!found && fgets(line, sizeof line, f)) {
        int kind = parse(line, &name, &value);
        if (kind == 1) in = !strcasecmp(name, section);
        else if (kind == 2 && in && !strcasecmp(name, key)) {
            snprintf(out, size, "%s", value);
            found = 1;
        }
    }
    fclose(f);
    return found;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, int size, const char *path)
{
    char value[4096];
    if (size <= 0) return 0;
    if (!lookup(section, key, path, value, sizeof value)) snprintf(value, sizeof value, "%s", def ? def : "");
    snprintf(buffer, size, "%s", value);
    return (int)strlen(buffer);
}

int GetPrivateProfileInt(const char *section, const char *key, int def, const char *path)
{
    char value[4096], *end;
    long number;
    if (!lookup(section, key, path, value, sizeof value)) return def;
    number = strtol(value, &end, 10);
    return end == value ? def : (int)number;
}

/* Replaces the key's value in its section, or appends the key (and the section) when absent. */
long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *path)
{
    char *text = NULL, *line, copy[4096], *name, *value;
    size_t length = 0;
    int in = 0, seen = 0, done = 0;
    FILE *f = fopen(path, "r");
    if (f) {
        fseek(f, 0, SEEK_END);
        length = (size_t)ftell(f);
        rewind(f);
        text = calloc(length + 1, 1);
        length = fread(text, 1, length, f);
        fclose(f);
    }
    if (!(f = fopen(path, "w"))) {
        free(text);
        return 0;
    }
    for (line = text; line && *line;) {
        size_t n = strcspn(line, "\n");
        int kind;
        if (line[n] == '\n') n++;
        snprintf(copy, sizeof copy, "%.*s", (int)n, line);
        kind = parse(copy, &name, &value);
        if (kind == 1) {
            if (in && !done) done = fprintf(f, "%s=%s\n", key, val) > 0;
            in = !strcasecmp(name, section);
            seen |= in;
        }
        if (kind == 2 && in && !done && !strcasecmp(name, key)) done = fprintf(f, "%s=%s\n", key, val) > 0;
        else fwrite(line, 1, n, f);
        line += n;
    }
    if (!done) {
        if (length && text[length - 1] != '\n') fputc('\n', f);
        if (!seen) fprintf(f, "[%s]\n", section);
        fprintf(f, "%s=%s\n", key, val);
    }
    free(text);
    return fclose(f) == 0;
}

/* Fills the section names NUL-separated with one more NUL at the end, cut to size. */
int GetPrivateProfileSectionNamesA(char *buffer, int size, const char *path)
{
    char line[4096], *name, *value;
    int used = 0;
    FILE *f = fopen(path, "r");
    if (size < 2) return 0;
    while (f && used < size - 2 && fgets(line, sizeof line, f)) {
        if (parse(line, &name, &value) != 1) continue;
        do buffer[used++] = *name; while (*name++ && used < size - 2);
    }
    if (f) fclose(f);
    buffer[used] = 0;
    buffer[used + 1] = 0;
    return used;
}

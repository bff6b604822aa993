/* Stand-in for Windows' kernel32 under Mono: GetPrivateProfileString, as Form1 declares it,
   reading an INI file the way Windows does (section and key regardless of case, '\' as a separator). */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s))
        s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1]))
        *--e = '\0';
    return s;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *path)
{
    char name[4096], line[4096], *s, *eq;
    const char *value = def ? def : "";
    int in_section = 0, n;
    FILE *f;

    snprintf(name, sizeof name, "%s", path);
    for (s = name; *s; s++)
        if (*s == '\\')
            *s = '/';
    f = fopen(name, "r");
    while (f && fgets(line, sizeof line, f)) {
        s = trim(line);
        if (*s == '[') {
            if ((eq = strchr(s, ']')) != NULL)
                *eq = '\0';
            in_section = strcasecmp(trim(s + 1), section) == 0;
        } else if (in_section && (eq = strchr(s, '=')) != NULL) {
            *eq = '\0';
            if (strcasecmp(trim(s), key) == 0) {
                value = trim(eq + 1);
                break;
            }
        }
    }
    n = size > 0 ? (int)strlen(value) : 0;
    if (n > size - 1)
        n = size - 1;
    if (size > 0) {
        memmove(ret, value, n);
        ret[n] = '\0';
    }
    if (f)
        fclose(f);
    return n;
}

/* Stand-in for the one kernel32 function the card library calls, GetPrivateProfileString, which
 * Mono on Linux cannot load from Windows. Built as libkernel32.so, which Mono finds beside the
 * assembly for [DllImport("kernel32")]. It reads the key of the section from the INI file; a
 * backslash in the path is read as a slash. */
#include <stdio.h>
#include <string.h>
#include <ctype.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

static int copy_out(const char *value, char *ret, int size)
{
    int n;
    if (size <= 0) return 0;
    n = (int)strlen(value);
    if (n > size - 1) n = size - 1;
    memcpy(ret, value, n);
    ret[n] = '\0';
    return n;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *path)
{
    char file[4096], line[1024];
    int in_section = 0;
    size_t i;
    FILE *f;

    strncpy(file, path, sizeof file - 1);
    file[sizeof file - 1] = '\0';
    for (i = 0; file[i]; i++) if (file[i] == '\\') file[i] = '/';
    f = fopen(file, "r");
    if (f != NULL)
    {
        while (fgets(line, sizeof line, f))
        {
            char *text = trim(line), *eq;
            if (*text == '[')
            {
                char *close = strchr(text, ']');
                if (close) *close = '\0';
                in_section = strcasecmp(trim(text + 1), section) == 0;
            }
            else if (in_section && *text != ';' && (eq = strchr(text, '=')) != NULL)
            {
                *eq = '\0';
                if (strcasecmp(trim(text), key) == 0)
                {
                    fclose(f);
                    return copy_out(trim(eq + 1), ret, size);
                }
            }
        }
        fclose(f);
    }
    return copy_out(def ? def : "", ret, size);
}

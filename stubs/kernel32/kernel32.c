/* Stand-in for the Windows INI API of kernel32, so that JalveLin's banner code runs under Mono.
   Holds the one member the code calls; built by kernel32.targets into libkernel32.so. */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *Trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

/* The value of key in [section] of the INI file at path, or def; at most size-1 chars and a NUL. */
int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *retVal, int size, const char *filePath)
{
    char line[4096], *name, *end;
    const char *value = NULL;
    int inSection = 0, length;
    FILE *file = fopen(filePath, "r");
    while (file != NULL && value == NULL && fgets(line, sizeof line, file) != NULL)
    {
        name = Trim(line);
        if (*name == '[')
        {
            if ((end = strchr(name, ']')) != NULL) *end = '\0';
            inSection = strcasecmp(Trim(name + 1), section) == 0;
        }
        else if (inSection && (end = strchr(name, '=')) != NULL)
        {
            *end = '\0';
            if (strcasecmp(Trim(name), key) == 0) value = Trim(end + 1);
        }
    }
    if (file != NULL) fclose(file);
    if (value == NULL) value = def != NULL ? def : "";
    if (size <= 0) return 0;
    length = (int)strlen(value);
    if (length > size - 1) length = size - 1;
    memcpy(retVal, value, length);
    retVal[length] = '\0';
    return length;
}

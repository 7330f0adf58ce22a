/*
 * Stand-in for KERNEL32's GetPrivateProfileStringA, which Mono lacks: moms_adapter.exe.config maps
 * the adapter's KERNEL32.DLL to this library. Follows the Windows rules that ReadWriteIni relies
 * on: section and key are matched without regard to case, spaces around names and values are
 * trimmed, the default is copied when the file, section or key is missing, at most nSize - 1
 * characters are copied and terminated, and the count copied is returned.
 */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *text)
{
    char *end = text + strlen(text);
    while (isspace((unsigned char)*text))
        text++;
    while (end > text && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return text;
}

static unsigned int copy(const char *value, char *returned, unsigned int size)
{
    size_t length = strlen(value);
    if (size == 0)
        return 0;
    if (length > size - 1)
        length = size - 1;
    memcpy(returned, value, length);
    returned[length] = '\0';
    return (unsigned int)length;
}

unsigned int GetPrivateProfileStringA(const char *section, const char *key, const char *defaultValue,
                                      char *returned, unsigned int size, const char *fileName)
{
    char line[4096];
    int inSection = 0;
    FILE *file = fopen(fileName, "r");
    if (file == NULL)
        return copy(defaultValue ? defaultValue : "", returned, size);
    while (fgets(line, sizeof line, file) != NULL)
    {
        char *text = trim(line);
        char *equals;
        if (*text == '[')
        {
            char *close = strchr(text, ']');
            if (close != NULL)
            {
                *close = '\0';
                inSection = strcasecmp(trim(text + 1), section) == 0;
            }
            continue;
        }
        equals = strchr(text, '=');
        if (inSection && equals != NULL)
        {
            *equals = '\0';
            if (strcasecmp(trim(text), key) == 0)
            {
                fclose(file);
                return copy(trim(equals + 1), returned, size);
            }
        }
    }
    fclose(file);
    return copy(defaultValue ? defaultValue : "", returned, size);
}

/*
 * Stand-in for the three private-profile calls of Windows' kernel32.dll that IniFunc.Ini makes
 * (GetPrivateProfileStringA, GetPrivateProfileIntA, GetPrivateProfileSectionNamesA). It reads the
 * INI file for real: names without regard to case, values trimmed, '\' taken as a path separator.
 * Mono maps kernel32.dll to the process's own symbols, so this library is loaded with LD_PRELOAD.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
    {
        s++;
    }
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
    {
        end--;
    }
    *end = '\0';
    return s;
}

static FILE *open_ini(const char *path)
{
    char name[4096];
    size_t i;
    for (i = 0; path[i] != '\0' && i < sizeof(name) - 1; i++)
    {
        name[i] = path[i] == '\\' ? '/' : path[i];
    }
    name[i] = '\0';
    return fopen(name, "r");
}

/* The name of a "[section]" line, or NULL for any other line. */
static char *section_name(char *line)
{
    char *close;
    if (*line != '[' || (close = strchr(line, ']')) == NULL)
    {
        return NULL;
    }
    *close = '\0';
    return trim(line + 1);
}

/* Copies the value of key in section into value; 0 when the file, section or key is missing. */
static int find_value(const char *section, const char *key, const char *path, char *value, size_t size)
{
    char line[4096], *s, *name, *equals;
    int in_section = 0, found = 0;
    FILE *file = open_ini(path);
    if (file == NULL)
    {
        return 0;
    }
    while (!found && fgets(line, sizeof(line), file) != NULL)
    {
        s = trim(line);
        if ((name = section_name(s)) != NULL)
        {
            in_section = strcasecmp(name, section) == 0;
        }
        else if (in_section && *s != ';' && (equals = strchr(s, '=')) != NULL)
        {
            *equals = '\0';
            if (strcasecmp(trim(s), key) == 0)
            {
                snprintf(value, size, "%s", trim(equals + 1));
                found = 1;
            }
        }
    }
    fclose(file);
    return found;
}

int GetPrivateProfileStringA(const char *section, const char *key, const char *def, char *ret, int size, const char *path)
{
    char value[4096];
    if (size <= 0)
    {
        return 0;
    }
    snprintf(ret, size, "%s", find_value(section, key, path, value, sizeof(value)) ? value : (def != NULL ? def : ""));
    return (int)strlen(ret);
}

int GetPrivateProfileIntA(const char *section, const char *key, int def, const char *path)
{
    char value[4096];
    return find_value(section, key, path, value, sizeof(value)) ? (int)strtol(value, NULL, 10) : def;
}

/* Each name ended by '\0', one more '\0' at the end; returns the count without that last '\0'. */
int GetPrivateProfileSectionNamesA(char *buffer, int size, const char *path)
{
    char line[4096], *name;
    int used = 0, length;
    FILE *file;
    if (size < 2 || (file = open_ini(path)) == NULL)
    {
        if (size > 0)
        {
            buffer[0] = '\0';
        }
        return 0;
    }
    while (fgets(line, sizeof(line), file) != NULL)
    {
        if ((name = section_name(trim(line))) == NULL)
        {
            continue;
        }
        length = (int)strlen(name);
        if (used + length + 2 > size)
        {
            break;
        }
        memcpy(buffer + used, name, length + 1);
        used += length + 1;
    }
    fclose(file);
    buffer[used] = '\0';
    return used;
}

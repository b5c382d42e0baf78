/*
 * STAND-IN for GetPrivateProfileString of Windows' kernel32, which IniFile.cs imports; Mono finds
 * the libkernel32.so built from this file beside the assembly. It reads an INI file: [section]
 * lines, key=value lines, and comment lines starting with ';'. Sections and keys match without
 * regard to case; names and values are trimmed, and a value in matching quotes loses them.
 *
 * The return values follow Windows:
 * - section NULL: every section name, each ending in '\0', with one more '\0' at the end; the
 *   count excludes that last '\0'. A buffer too small truncates and gives size - 2.
 * - key NULL: every key name of the section, in the same form.
 * - otherwise the value, or the default (NULL meaning ""), ending in '\0'; the count excludes it.
 *   A buffer too small truncates and gives size - 1.
 * A missing file reads as an empty one.
 */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *text)
{
    char *end;
    while (isspace((unsigned char)*text))
        text++;
    end = text + strlen(text);
    while (end > text && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return text;
}

/* Appends one name to a '\0'-separated list; returns 0 once the buffer is full. */
static int append_name(char *buffer, unsigned size, unsigned *used, const char *name)
{
    size_t length = strlen(name) + 1;
    if (size < 2 || *used + length > size - 1) {
        if (size >= 2) {
            size_t room = *used < size - 2 ? size - 2 - *used : 0;
            memcpy(buffer + *used, name, room);
            buffer[size - 2] = '\0';
            buffer[size - 1] = '\0';
            *used = size - 2;
        }
        return 0;
    }
    memcpy(buffer + *used, name, length);
    *used += length;
    buffer[*used] = '\0';
    return 1;
}

static unsigned copy_value(char *buffer, unsigned size, const char *value)
{
    size_t length = strlen(value);
    if (size == 0)
        return 0;
    if (length > size - 1) {
        memcpy(buffer, value, size - 1);
        buffer[size - 1] = '\0';
        return size - 1;
    }
    memcpy(buffer, value, length + 1);
    return (unsigned)length;
}

unsigned GetPrivateProfileString(const char *section, const char *key, const char *defaultValue,
                                 char *buffer, unsigned size, const char *fileName)
{
    char line[4096];
    char *text, *separator, *name, *value;
    int inSection = 0, full = 0;
    unsigned used = 0;
    size_t length;
    FILE *file = fopen(fileName, "r");

    if (size > 0)
        buffer[0] = '\0';
    if (size > 1 && (section == NULL || key == NULL))
        buffer[1] = '\0';

    while (file != NULL && !full && fgets(line, sizeof line, file) != NULL) {
        text = trim(line);
        if (*text == ';' || *text == '\0')
            continue;
        length = strlen(text);
        if (*text == '[' && text[length - 1] == ']') {
            text[length - 1] = '\0';
            name = trim(text + 1);
            if (section == NULL)
                full = !append_name(buffer, size, &used, name);
            else
                inSection = strcasecmp(name, section) == 0;
            continue;
        }
        if (section == NULL || !inSection)
            continue;
        separator = strchr(text, '=');
        if (separator != NULL)
            *separator = '\0';
        name = trim(text);
        if (key == NULL) {
            full = !append_name(buffer, size, &used, name);
        } else if (separator != NULL && strcasecmp(name, key) == 0) {
            value = trim(separator + 1);
            length = strlen(value);
            if (length >= 2 && (value[0] == '"' || value[0] == '\'') && value[length - 1] == value[0]) {
                value[length - 1] = '\0';
                value++;
            }
            fclose(file);
            return copy_value(buffer, size, value);
        }
    }
    if (file != NULL)
        fclose(file);
    if (section == NULL || key == NULL)
        return used;
    return copy_value(buffer, size, defaultValue == NULL ? "" : defaultValue);
}

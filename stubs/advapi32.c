/* Stand-in for Windows' advapi32.dll on Linux: RegOpenKeyEx, RegQueryValueEx and RegCloseKey,
   the calls that WinReg12d makes. The registry is a UTF-8 text file in INI layout, named by the
   REGISTRY_INI environment variable: a [HIVE\key\path] section per key and a name=value line
   per string value. It is read with the INI code of kernel32.c. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

char *utf8_of(const uint16_t *w);
char *recode(const char *to, const char *from, const void *text, size_t n, size_t *out_n);
char *read_file(const char *path);
int ini_find(const char *text, const char *section, const char *key,
             const char **val, const char **val_end, const char **sec_end);

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234
#define REG_SZ 1

static const char *hive_name(uintptr_t hKey)
{
    switch (hKey)
    {
    case 0x80000000: return "HKEY_CLASSES_ROOT";
    case 0x80000001: return "HKEY_CURRENT_USER";
    case 0x80000002: return "HKEY_LOCAL_MACHINE";
    case 0x80000003: return "HKEY_USERS";
    }
    return NULL;
}

/* Finds name in the registry file's section; name NULL asks for the section alone. */
static int registry_find(const char *section, const char *name, char **text, const char **val, const char **val_end)
{
    const char *path = getenv("REGISTRY_INI"), *sec_end;
    *text = path != NULL ? read_file(path) : NULL;
    if (*text == NULL)
        return 0;
    return ini_find(*text, section, name, val, val_end, &sec_end) || (name == NULL && sec_end != NULL);
}

int32_t RegOpenKeyEx(uintptr_t hKey, const char *subKey, int32_t ulOptions, int32_t samDesired, uintptr_t *phkResult)
{
    const char *hive = hive_name(hKey), *val, *val_end;
    if (hive == NULL || subKey == NULL)
        return ERROR_FILE_NOT_FOUND;
    char *section = malloc(strlen(hive) + strlen(subKey) + 2), *text;
    sprintf(section, "%s\\%s", hive, subKey);
    int found = registry_find(section, NULL, &text, &val, &val_end);
    free(text);
    if (!found)
    {
        free(section);
        return ERROR_FILE_NOT_FOUND;
    }
    *phkResult = (uintptr_t)section;
    return 0;
}

int32_t RegQueryValueEx(uintptr_t hKey, const uint16_t *lpValueName, int32_t lpReserved, uint32_t *lpType,
                        uint16_t *lpData, uint32_t *lpcbData)
{
    char *name = utf8_of(lpValueName), *text;
    const char *val, *val_end;
    int32_t result = ERROR_FILE_NOT_FOUND;
    if (registry_find((const char *)hKey, name != NULL ? name : "", &text, &val, &val_end))
    {
        size_t bytes;
        char *wide = recode("UTF-16LE", "UTF-8", val, val_end - val, &bytes);
        bytes += 2;
        result = ERROR_MORE_DATA;
        if (bytes <= *lpcbData)
        {
            memcpy(lpData, wide, bytes);
            *lpType = REG_SZ;
            result = 0;
        }
        *lpcbData = (uint32_t)bytes;
        free(wide);
    }
    free(text);
    free(name);
    return result;
}

int32_t RegCloseKey(uintptr_t hKey)
{
    free((void *)hKey);
    return 0;
}

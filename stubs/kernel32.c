/* Stand-in for Windows' KERNEL32.DLL on Linux: GetPrivateProfileStringW and
   WritePrivateProfileStringW, the two INI calls that IniFile makes. Strings cross in UTF-16;
   INI files are UTF-8 text. The reading code here also serves the advapi32 stand-in. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Converts n bytes of text from one encoding to another (iconv's names); the result is a new
   string ending in two NUL bytes, and *out_n, where given, its length in bytes without them. */
char *recode(const char *to, const char *from, const void *text, size_t n, size_t *out_n)
{
    size_t cap = n * 2 + 2, left = cap;
    char *out = malloc(cap + 2), *o = out, *in = (char *)text;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &in, &n, &o, &left);
    iconv_close(cd);
    o[0] = o[1] = 0;
    if (out_n != NULL)
        *out_n = cap - left;
    return out;
}

/* UTF-16 text, NUL-terminated, as a new UTF-8 string; NULL gives NULL. */
char *utf8_of(const uint16_t *w)
{
    size_t n = 0;
    if (w == NULL)
        return NULL;
    while (w[n])
        n++;
    return recode("UTF-8", "UTF-16LE", w, n * 2, NULL);
}

/* The whole file as a new NUL-terminated string, or NULL when it can't be read. */
char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (f == NULL)
        return NULL;
    size_t len = 0, cap = 4096, got;
    char *text = malloc(cap);
    while ((got = fread(text + len, 1, cap - len - 1, f)) > 0)
    {
        len += got;
        if (cap - len - 1 == 0)
            text = realloc(text, cap *= 2);
    }
    fclose(f);
    text[len] = 0;
    return text;
}

static void trim(const char **b, const char **e)
{
    while (*b < *e && (**b == ' ' || **b == '\t'))
        (*b)++;
    while (*e > *b && ((*e)[-1] == ' ' || (*e)[-1] == '\t' || (*e)[-1] == '\r'))
        (*e)--;
}

static int same(const char *b, const char *e, const char *name)
{
    return strlen(name) == (size_t)(e - b) && strncasecmp(b, name, e - b) == 0;
}

/* Looks for key in [section] of text, names compared without regard to case. Returns 1 with
   the value's span in *val and *val_end when the key is there; else 0. *sec_end is where the
   section's last non-blank line ends (NULL when there is no such section), and key may be
   NULL to ask for the section alone. */
int ini_find(const char *text, const char *section, const char *key,
             const char **val, const char **val_end, const char **sec_end)
{
    int in_section = 0;
    *sec_end = NULL;
    for (const char *p = text; *p; )
    {
        const char *eol = strchr(p, '\n');
        if (eol == NULL)
            eol = p + strlen(p);
        const char *b = p, *e = eol;
        trim(&b, &e);
        if (b < e && *b == '[')
        {
            const char *close = memchr(b, ']', e - b);
            const char *nb = b + 1, *ne = close;
            in_section = 0;
            if (close != NULL)
            {
                trim(&nb, &ne);
                in_section = same(nb, ne, section);
            }
            if (in_section)
                *sec_end = eol;
        }
        else if (in_section && b < e)
        {
            *sec_end = eol;
            const char *eq = memchr(b, '=', e - b);
            const char *kb = b, *ke = eq;
            if (eq != NULL && key != NULL)
            {
                trim(&kb, &ke);
                if (same(kb, ke, key))
                {
                    *val = eq + 1;
                    *val_end = e;
                    trim(val, val_end);
                    return 1;
                }
            }
        }
        p = *eol ? eol + 1 : eol;
    }
    return 0;
}

int GetPrivateProfileStringW(const uint16_t *lpAppName, const uint16_t *lpKeyName, const uint16_t *lpDefault,
                             uint16_t *lpReturnedString, int nSize, const uint16_t *lpFileName)
{
    char *file = utf8_of(lpFileName), *section = utf8_of(lpAppName), *key = utf8_of(lpKeyName);
    char *def = lpDefault != NULL ? utf8_of(lpDefault) : strdup("");
    char *text = read_file(file);
    const char *val = def, *val_end = def + strlen(def), *sec_end;
    if (text != NULL)
        ini_find(text, section, key, &val, &val_end, &sec_end);
    size_t bytes, copied = 0;
    uint16_t *wide = (uint16_t *)recode("UTF-16LE", "UTF-8", val, val_end - val, &bytes);
    if (nSize > 0)
    {
        copied = bytes / 2 < (size_t)nSize - 1 ? bytes / 2 : (size_t)nSize - 1;
        memcpy(lpReturnedString, wide, copied * 2);
        lpReturnedString[copied] = 0;
    }
    free(wide);
    free(text);
    free(def);
    free(key);
    free(section);
    free(file);
    return (int)copied;
}

int WritePrivateProfileStringW(const uint16_t *lpAppName, const uint16_t *lpKeyName, const uint16_t *lpString,
                               const uint16_t *lpFileName)
{
    char *file = utf8_of(lpFileName), *section = utf8_of(lpAppName), *key = utf8_of(lpKeyName);
    char *value = lpString != NULL ? utf8_of(lpString) : strdup("");
    char *text = read_file(file);
    if (text == NULL)
        text = strdup("");
    const char *val, *val_end, *sec_end;
    const char *head_end, *tail;
    char *insert;
    size_t len = strlen(text);
    if (ini_find(text, section, key, &val, &val_end, &sec_end))
    {
        /* the value is replaced in place */
        head_end = val;
        tail = val_end;
        insert = strdup(value);
    }
    else if (sec_end != NULL)
    {
        /* the key goes after the section's last line */
        head_end = tail = sec_end;
        insert = malloc(strlen(key) + strlen(value) + 3);
        sprintf(insert, "\n%s=%s", key, value);
    }
    else
    {
        /* the section goes at the end of the file */
        head_end = tail = text + len;
        insert = malloc(strlen(section) + strlen(key) + strlen(value) + 8);
        sprintf(insert, "%s[%s]\n%s=%s\n", len > 0 && text[len - 1] != '\n' ? "\n" : "", section, key, value);
    }
    FILE *f = fopen(file, "wb");
    int ok = f != NULL;
    if (ok)
    {
        fwrite(text, 1, head_end - text, f);
        fputs(insert, f);
        fputs(tail, f);
        ok = fclose(f) == 0;
    }
    free(insert);
    free(text);
    free(value);
    free(key);
    free(section);
    free(file);
    return ok;
}

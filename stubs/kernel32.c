/* Stand-in for the one Windows kernel32.dll call EmissorNF makes (Mono loads libkernel32.so for
 * it): GetPrivateProfileString, which Mono lacks. Reads the INI file for real: [section] and
 * key=value lines, names compared without case, spaces around them and one pair of quotes around
 * the value dropped, lines starting with ';' skipped. Strings arrive as UTF-16 (CharSet.Unicode);
 * the file is read as UTF-8 and the path's backslashes are taken as slashes. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static void para_utf8(const uint16_t *s, char *d, size_t tam)
{
    size_t n = 0;
    for (; s && *s && n + 4 < tam; s++) {
        unsigned c = *s;
        if (c < 0x80) d[n++] = (char)c;
        else if (c < 0x800) { d[n++] = (char)(0xC0 | c >> 6); d[n++] = (char)(0x80 | (c & 0x3F)); }
        else { d[n++] = (char)(0xE0 | c >> 12); d[n++] = (char)(0x80 | (c >> 6 & 0x3F)); d[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    d[n] = 0;
}

/* Copies UTF-8 text into a UTF-16 buffer of tam characters; returns the characters written. */
static int para_utf16(const char *s, uint16_t *d, int tam)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    if (tam <= 0) return 0;
    while (*p && n < tam - 1) {
        unsigned c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p += 1; }
        d[n++] = (uint16_t)c;
    }
    d[n] = 0;
    return n;
}

static char *apara(char *s)
{
    char *f;
    while (isspace((unsigned char)*s)) s++;
    f = s + strlen(s);
    while (f > s && isspace((unsigned char)f[-1])) *--f = 0;
    return s;
}

int GetPrivateProfileString(const uint16_t *secao, const uint16_t *chave, const uint16_t *padrao,
                            uint16_t *retorno, int tam, const uint16_t *arquivo)
{
    char sec[256], key[256], caminho[4096], linha[4096], valor[4096];
    int na_secao = 0, achou = 0;
    FILE *f;
    char *p;

    para_utf8(secao, sec, sizeof sec);
    para_utf8(chave, key, sizeof key);
    para_utf8(padrao, valor, sizeof valor);
    para_utf8(arquivo, caminho, sizeof caminho);
    for (p = caminho; *p; p++) if (*p == '\\') *p = '/';

    f = fopen(caminho, "r");
    while (f && !achou && fgets(linha, sizeof linha, f)) {
        char *l = apara(linha), *igual;
        if (*l == ';' || *l == 0) continue;
        if (*l == '[') {
            char *fim = strchr(l, ']');
            if (fim) *fim = 0;
            na_secao = strcasecmp(apara(l + 1), sec) == 0;
        } else if (na_secao && (igual = strchr(l, '='))) {
            *igual = 0;
            if (strcasecmp(apara(l), key) == 0) {
                char *v = apara(igual + 1);
                size_t n = strlen(v);
                if (n >= 2 && (v[0] == '"' || v[0] == '\'') && v[n - 1] == v[0]) { v[n - 1] = 0; v++; }
                snprintf(valor, sizeof valor, "%s", v);
                achou = 1;
            }
        }
    }
    if (f) fclose(f);
    return para_utf16(valor, retorno, tam);
}

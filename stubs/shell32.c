/* Stand-in for shell32.dll on Linux: CommandLineToArgvW, as the self-test calls it.
   Splits a UTF-16 command line by the documented Windows rules and returns one block,
   the argv pointers followed by the strings, that LocalFree (stubs/kernel32.c) frees. */
#include <stdint.h>
#include <stdlib.h>

uint16_t **CommandLineToArgvW(const uint16_t *cmd, int *count)
{
    size_t n = 0;
    while (cmd[n]) n++;
    uint16_t **argv = malloc((n + 2) * sizeof *argv + (2 * n + 2) * sizeof **argv);
    if (!argv) return NULL;
    uint16_t *out = (uint16_t *)(argv + n + 2);
    const uint16_t *p = cmd;
    int argc = 0;
    /* The program name ends at the next quote when it starts with one, else at a blank. */
    argv[argc++] = out;
    if (*p == '"') { for (p++; *p && *p != '"'; ) *out++ = *p++; if (*p) p++; }
    else while (*p && *p != ' ' && *p != '\t') *out++ = *p++;
    *out++ = 0;
    for (;;)
    {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        argv[argc++] = out;
        int quoted = 0;
        while (*p && (quoted || (*p != ' ' && *p != '\t')))
        {
            size_t slashes = 0;
            while (*p == '\\') { slashes++; p++; }
            if (*p == '"')
            {
                /* 2n backslashes give n and the quote toggles quoting; 2n+1 give n and a quote. */
                for (size_t i = 0; i < slashes / 2; i++) *out++ = '\\';
                if (slashes % 2) *out++ = '"'; else quoted = !quoted;
                p++;
            }
            else
            {
                for (size_t i = 0; i < slashes; i++) *out++ = '\\';
                if (*p && (quoted || (*p != ' ' && *p != '\t'))) *out++ = *p++;
            }
        }
        *out++ = 0;
    }
    argv[argc] = NULL;
    *count = argc;
    return argv;
}

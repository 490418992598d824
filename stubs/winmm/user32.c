/*
 * Stand-in for user32.dll on systems other than Windows: GetAsyncKeyState, the only call the
 * program makes, answers from the text file USER32_STUB_KEYS names, which lists the held
 * virtual-key codes in decimal, one a line. The file is read at every call; no file: no key held.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

int16_t GetAsyncKeyState(int vKey) {
    const char *path = getenv("USER32_STUB_KEYS");
    FILE *f = path && *path ? fopen(path, "r") : NULL;
    int held = 0;
    for (int k; f && !held && fscanf(f, "%d", &k) == 1; ) held = k == vKey;
    if (f) fclose(f);
    return held ? (int16_t)0x8000 : 0;   /* high bit: down at the moment of the call */
}

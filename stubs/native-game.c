/* Stand-in for the native game program that LaunchCore.StartInfo starts. No game runs in it:
   it reports what the launcher handed it (the cached executable, the report file, the time
   limit and the GH_ settings) and exits. */
#include <stdio.h>
#include <stdlib.h>

int main(int argc, char **argv)
{
    static const char *names[] = { "GH_ISO_PATH", "GH_RENDER_SCALE", "GH_FRAME_RATE", "GH_ANISOTROPY", "GH_STORAGE_NAME" };
    FILE *f;
    long size = -1;
    if (argc < 4) { fprintf(stderr, "usage: %s EXECUTABLE REPORT SECONDS\n", argv[0]); return 2; }
    if ((f = fopen(argv[1], "rb")) && fseek(f, 0, SEEK_END) == 0) size = ftell(f);
    if (f) fclose(f);
    if (size < 0) { perror(argv[1]); return 1; }
    printf("executable=%s\nsize=%ld\ntime limit=%s\n", argv[1], size, argv[3]);
    for (int i = 0; i < 5; i++) if (getenv(names[i])) printf("%s=%s\n", names[i], getenv(names[i]));
    fprintf(stderr, "stand-in for the native game: no game ran\n");
    if (!(f = fopen(argv[2], "w"))) { perror(argv[2]); return 1; }
    fprintf(f, "stand-in ran %s (%ld bytes), time limit %s\n", argv[1], size, argv[3]);
    fclose(f);
    return 0;
}

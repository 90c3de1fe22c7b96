/*
 * Stand-in for FqUpgrade.dll, the instrument maker's native converter that turns the legacy
 * .fqj/.fqx/.fqs experiment files into the CSV export that FileUpgrade/CsvToFqd reads. No registry
 * serves it, and its legacy file format is not known here, so this stand-in does not decode it:
 * it takes a legacy file that already holds that CSV export and copies it to the CSV path.
 * The plate size of the converted files (96 or 48 wells) comes from the environment variable
 * FQUPGRADE_WELL_COUNT, 96 when it is not set.
 *
 * Built into libFqUpgrade.so (the name Mono looks for when code imports "FqUpgrade.dll"):
 *   gcc -shared -fPIC -o libFqUpgrade.so fqupgrade.c
 */
#include <stdio.h>
#include <stdlib.h>

/* Copies fqPath to csvPath; 0 on success, 1 when a file cannot be read or written. */
int FqUpgrade(const char *fqPath, const char *csvPath)
{
    FILE *in = fopen(fqPath, "rb");
    if (in == NULL)
        return 1;
    FILE *out = fopen(csvPath, "wb");
    if (out == NULL)
    {
        fclose(in);
        return 1;
    }
    char buffer[8192];
    size_t count;
    int result = 0;
    while ((count = fread(buffer, 1, sizeof(buffer), in)) > 0)
    {
        if (fwrite(buffer, 1, count, out) != count)
        {
            result = 1;
            break;
        }
    }
    fclose(in);
    fclose(out);
    return result;
}

int GetUpgradePlateWellCount(void)
{
    const char *value = getenv("FQUPGRADE_WELL_COUNT");
    return value == NULL ? 96 : atoi(value);
}

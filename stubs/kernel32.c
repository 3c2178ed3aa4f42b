/*
 * Stand-in for kernel32.dll on Linux, for the tests only: not the Windows library.
 * It holds the one call the launcher makes, GetCurrentPackageFamilyName, and answers as an
 * unpackaged Windows process does (APPMODEL_ERROR_NO_PACKAGE), so LauncherStoragePath resolves
 * the plain LocalApplicationData folder. The test project builds it as libkernel32.dll.so.
 */
#include <stdint.h>

#define APPMODEL_ERROR_NO_PACKAGE 15700

int GetCurrentPackageFamilyName(uint32_t *packageFamilyNameLength, uint16_t *packageFamilyName)
{
    (void)packageFamilyName;
    if (packageFamilyNameLength) *packageFamilyNameLength = 0;
    return APPMODEL_ERROR_NO_PACKAGE;
}

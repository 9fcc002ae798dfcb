/* Stand-in for Windows' userenv.dll, built to libuserenv.so: GetUserProfileDirectory answers the
   home folder of the user whose uid is the token, as Mono's WindowsIdentity.Token holds it. */
#include <pwd.h>
#include <stdint.h>
#include <string.h>

int GetUserProfileDirectory(intptr_t token, char *profileDir, int *size)
{
    struct passwd *user = getpwuid((uid_t)token);
    if (user == NULL)
        return 0;
    int needed = (int)strlen(user->pw_dir) + 1;
    if (profileDir == NULL || *size < needed) {
        *size = needed;
        return 0;
    }
    memcpy(profileDir, user->pw_dir, needed);
    *size = needed;
    return 1;
}

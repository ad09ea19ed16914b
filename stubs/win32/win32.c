/*
 * Stands in for the Win32 DLL functions that the service start calls when it runs under Mono
 * on Linux: kernel32 AllocConsole, called by CommonServiceEntry for the /D switch.
 * Jalvivik.Core.dll.config (beside Jalvivik.Core.dll) maps the call here with <dllmap>.
 * Build: gcc -shared -fPIC -O2 -o libwin32stub.so stubs/win32/win32.c
 */

/*
 * kernel32 AllocConsole: a Linux process already writes to the terminal or stream it was started
 * with, which serves as its console, so there is nothing to allocate and the call succeeds
 * (TRUE = 1).
 */
int AllocConsole(void)
{
    return 1;
}

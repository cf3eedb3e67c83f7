/*
 * Stand-in for accelcore.dll, the native acceleration engine (network driver and proxy engine)
 * that LordeTo calls through AccelerateCore.cs and that is not available to rebuild. It exports
 * the same StdCall functions with the same parameters, proxies nothing and redirects nothing:
 * every call succeeds, and the traffic counters report the bytes it saw, which is none (0).
 * Nothing here comes from the original engine; it is written from the C# callers only.
 *
 * Build (32-bit, plain export names):
 *   i686-w64-mingw32-gcc -shared -O2 -Wall -o accelcore.dll stubs/accelcore/accelcore.c -Wl,--kill-at
 * The DLL goes beside LordeTo.exe. Strings arrive as UTF-16 (CharSet.Unicode).
 */
#include <wchar.h>

#define ACCEL_API __declspec(dllexport)

/* Mode 1: load the redirect driver; 0 = success. */
ACCEL_API int __stdcall InitializeDriver(int limit1, int limit2, int gameTcp, int modeOneAccelerationSuccess)
{
    return 0;
}

/* DNS through the node; "" turns it off. */
ACCEL_API void __stdcall SetDnsProxy(const wchar_t *jdUrl)
{
}

ACCEL_API void __stdcall AddHtmlDomainProxy(const wchar_t *jdUrl, const wchar_t *htmlProcess, const wchar_t *htmlDomain)
{
}

/* PAC-based proxy; 0 = success. */
ACCEL_API int __stdcall HtmlProxy(const wchar_t *jdUrl, const wchar_t *startupTimestamp, const wchar_t *pacText, int limit1, int limit2)
{
    return 0;
}

/* Mode 1: per-process proxy. */
ACCEL_API void __stdcall AddProcessProxy1(const wchar_t *gameExe, const wchar_t *gameExe2, const wchar_t *jdUrl)
{
}

ACCEL_API void __stdcall DelProcessProxy1(void)
{
}

ACCEL_API void __stdcall StopProxy1(void)
{
}

/* Mode 2: start the proxy; a Win32 BOOL, nonzero = success. */
ACCEL_API int __stdcall StartProxy2(const wchar_t *jdUrl, int limit1)
{
    return 1;
}

ACCEL_API void __stdcall StopProxy2(void)
{
}

/* Bytes through the current proxy: none pass through this stand-in. */
ACCEL_API long long __stdcall ProxyGetInfo(const wchar_t *gameMoshi)
{
    return 0;
}

/* Cumulative bytes: none. */
ACCEL_API long long __stdcall GetTotalTrafficBytes(void)
{
    return 0;
}

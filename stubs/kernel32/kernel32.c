/*
 * Stand-in for the Windows kernel32 functions that Obtanix.Utility calls through DllImport
 * (HiResTimer: QueryPerformanceCounter, QueryPerformanceFrequency; Win32LibraryHandle:
 * LoadLibrary, GetProcAddress, FreeLibrary). Linux has no kernel32, so these run over
 * clock_gettime(CLOCK_MONOTONIC) and dlopen/dlsym/dlclose. The build compiles this file and
 * copies it next to the assemblies as kernel32.dll.so and Kernel32.so, the names .NET probes
 * for "kernel32.dll" and "Kernel32".
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

/* Counts nanoseconds of the monotonic clock. */
int QueryPerformanceCounter( int64_t *count )
{
    struct timespec now;
    if ( clock_gettime( CLOCK_MONOTONIC, &now ) != 0 )
    {
        return 0;
    }
    *count = ( int64_t )now.tv_sec * 1000000000 + now.tv_nsec;
    return 1;
}

int QueryPerformanceFrequency( int64_t *frequency )
{
    *frequency = 1000000000;
    return 1;
}

/* Takes the path as UTF-16 (CharSet.Unicode) and hands dlopen its UTF-8 form. */
void *LoadLibrary( const uint16_t *path )
{
    size_t length = 0;
    while ( path[ length ] != 0 )
    {
        ++length;
    }

    char *utf8 = malloc( 3 * length + 1 );
    char *out = utf8;
    if ( utf8 == NULL )
    {
        return NULL;
    }
    for ( size_t i = 0; i < length; ++i )
    {
        uint32_t c = path[ i ];
        if ( c >= 0xD800 && c < 0xDC00 && i + 1 < length && path[ i + 1 ] >= 0xDC00 && path[ i + 1 ] < 0xE000 )
        {
            c = 0x10000 + ( ( c - 0xD800 ) << 10 ) + ( path[ ++i ] - 0xDC00 );
        }
        if ( c < 0x80 )
        {
            *out++ = ( char )c;
        }
        else if ( c < 0x800 )
        {
            *out++ = ( char )( 0xC0 | ( c >> 6 ) );
            *out++ = ( char )( 0x80 | ( c & 0x3F ) );
        }
        else if ( c < 0x10000 )
        {
            *out++ = ( char )( 0xE0 | ( c >> 12 ) );
            *out++ = ( char )( 0x80 | ( ( c >> 6 ) & 0x3F ) );
            *out++ = ( char )( 0x80 | ( c & 0x3F ) );
        }
        else
        {
            *out++ = ( char )( 0xF0 | ( c >> 18 ) );
            *out++ = ( char )( 0x80 | ( ( c >> 12 ) & 0x3F ) );
            *out++ = ( char )( 0x80 | ( ( c >> 6 ) & 0x3F ) );
            *out++ = ( char )( 0x80 | ( c & 0x3F ) );
        }
    }
    *out = 0;

    void *module = dlopen( utf8, RTLD_NOW );
    free( utf8 );
    return module;
}

void *GetProcAddress( void *module, const char *procedureName )
{
    return dlsym( module, procedureName );
}

int FreeLibrary( void *module )
{
    return dlclose( module ) == 0;
}

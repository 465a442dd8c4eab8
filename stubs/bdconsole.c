/* Stand-in for bdconsole.dll, the product's console helpers (not available here).
   DecideOnKey is the licence check: this stand-in refuses every key. */
#include <stdio.h>
#include <string.h>
#include <time.h>

static const char *proxyFields[ 4 ] = { "Server=", "Port=", "User=", "Password=" };

int DecideOnKey( const char *key, const char *prodID, const char *crc, char *expireDate ) {
    strcpy( expireDate, "Invalid" );
    return -1;
}

int ConstructProxySettings( const char *server, const char *port, const char *user, const char *password, char *settings ) {
    snprintf( settings, 512, "%s%s\n%s%s\n%s%s\n%s%s", proxyFields[ 0 ], server, proxyFields[ 1 ], port,
        proxyFields[ 2 ], user, proxyFields[ 3 ], password );
    return 0;
}

int GetProxySettingsFromString( const char *str, char *server, char *port, char *user, char *pass ) {
    char *out[ 4 ] = { server, port, user, pass };
    for ( int i = 0; i < 4; i++ ) {
        size_t n = strlen( proxyFields[ i ] );
        if ( strncmp( str, proxyFields[ i ], n ) != 0 )
            return -1;
        str += n;
        n = strcspn( str, "\n" );
        memcpy( out[ i ], str, n );
        out[ i ][ n ] = 0;
        str += n;
        if ( *str == '\n' )
            str++;
    }
    return 0;
}

const char *GetStringDataFromLong( long long data ) {
    static char text[ 64 ];
    time_t t = ( time_t ) data;
    strftime( text, sizeof( text ), "%d.%m.%Y %H:%M:%S", localtime( &t ) );
    return text;
}

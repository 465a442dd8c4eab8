/* Stand-in for xreglib.dll, the product's shared registry (not available here).
   Serves this machine's store only, kept on disk below the folder named by the
   environment variable XREG_STORE (default /tmp/xreg): a key is a folder, its
   value the file ".value" in it. The machine argument is not used. */
#define _XOPEN_SOURCE 700
#include <dirent.h>
#include <ftw.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define MAX_ENUMS 64

static DIR *enums[ MAX_ENUMS ];

const char *XRegStore( void ) {
    const char *root = getenv( "XREG_STORE" );
    return root ? root : "/tmp/xreg";
}

static void KeyPath( char *out, const char *path, const char *file ) {
    snprintf( out, 4096, "%s/%s%s", XRegStore(), path, file );
}

static void MakeKey( char *dir ) {
    for ( char *p = dir + 1; *p; p++ ) {
        if ( *p == '/' ) {
            *p = 0;
            mkdir( dir, 0777 );
            *p = '/';
        }
    }
    mkdir( dir, 0777 );
}

int XRegInit2( void ) {
    return 0;
}

int XRegUninit( void ) {
    return 0;
}

int XRegAddKey( int machine, const char *parent, const char *key ) {
    char dir[ 4096 ];
    KeyPath( dir, parent, "/" );
    strncat( dir, key, sizeof( dir ) - strlen( dir ) - 1 );
    MakeKey( dir );
    return 0;
}

static int Remove( const char *path, const struct stat *st, int flag, struct FTW *ftw ) {
    return remove( path );
}

int XRegDelKey( int machine, const char *path ) {
    char dir[ 4096 ];
    KeyPath( dir, path, "" );
    return nftw( dir, Remove, 16, FTW_DEPTH | FTW_PHYS ) == 0 ? 0 : -1;
}

int XRegSetValue( int machine, const char *path, const char *val ) {
    char file[ 4096 ], tmp[ 4200 ];
    FILE *f;
    KeyPath( file, path, "" );
    MakeKey( file );
    strcat( file, "/.value" );
    snprintf( tmp, sizeof( tmp ), "%s.%d", file, ( int ) getpid() );
    if ( ( f = fopen( tmp, "w" ) ) == NULL )
        return -1;
    fputs( val, f );
    fclose( f );
    return rename( tmp, file ) == 0 ? 0 : -1;
}

int XRegGetValue( int machine, const char *path, char *val, int size ) {
    char file[ 4096 ];
    FILE *f;
    size_t n;
    KeyPath( file, path, "/.value" );
    if ( ( f = fopen( file, "r" ) ) == NULL )
        return -1;
    n = fread( val, 1, size - 1, f );
    val[ n ] = 0;
    fclose( f );
    return 0;
}

int XRegEnumOpen( int machine, const char *key ) {
    char dir[ 4096 ];
    KeyPath( dir, key, "" );
    for ( int i = 0; i < MAX_ENUMS; i++ ) {
        if ( enums[ i ] == NULL ) {
            enums[ i ] = opendir( dir );
            return enums[ i ] ? i + 1 : -1;
        }
    }
    return -1;
}

int XRegEnumRead( int machine, int enumId, char *name, int dim ) {
    struct dirent *e;
    while ( ( e = readdir( enums[ enumId - 1 ] ) ) != NULL ) {
        if ( e->d_name[ 0 ] != '.' ) {
            snprintf( name, dim, "%s", e->d_name );
            return 0;
        }
    }
    return 1;
}

int XRegEnumClose( int machine, int enumId ) {
    closedir( enums[ enumId - 1 ] );
    enums[ enumId - 1 ] = NULL;
    return 0;
}

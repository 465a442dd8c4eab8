/* Stand-in for two host programs of the product (not available here): the
   statistics service and the SharePoint agent's report step. It watches the
   registry of xreglib.c and answers GenerateReport's two handshakes, writing
   the report and its page from the values the caller set. Runs until killed. */
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define LOCAL_MACHINE 0x7f000001

int XRegGetValue( int machine, const char *path, char *val, int size );
int XRegSetValue( int machine, const char *path, const char *val );
const char *XRegStore( void );

static int IsSet( const char *path ) {
    char go[ 8 ];
    return XRegGetValue( LOCAL_MACHINE, path, go, sizeof( go ) ) == 0 && go[ 0 ] == 'Y';
}

static void Get( const char *path, char *val ) {
    if ( XRegGetValue( LOCAL_MACHINE, path, val, 1024 ) != 0 )
        val[ 0 ] = 0;
}

static void WriteReport( void ) {
    char dir[ 1024 ], start[ 1024 ], stop[ 1024 ], agent[ 1024 ], type[ 1024 ], file[ 5200 ];
    FILE *f;
    Get( "/temp/Antivirus/Stats/ReportPath", dir );
    Get( "/temp/Antivirus/Stats/StartDate", start );
    Get( "/temp/Antivirus/Stats/StopDate", stop );
    Get( "/temp/Antivirus/Stats/Agent", agent );
    Get( "/temp/Antivirus/Stats/ReportType", type );
    snprintf( file, sizeof( file ), "%s/%s", XRegStore(), dir );
    mkdir( file, 0777 );
    snprintf( file + strlen( file ), 4096, "/report-%s-%s-%s.txt", type, start, stop );
    if ( ( f = fopen( file, "w" ) ) != NULL ) {
        fprintf( f, "Report type: %s\nAgent: %s\nStart date: %s\nStop date: %s\n", type, agent, start, stop );
        fclose( f );
        XRegSetValue( LOCAL_MACHINE, "/temp/Antivirus/Stats/ResultPath", file );
    } else
        XRegSetValue( LOCAL_MACHINE, "/temp/Antivirus/Stats/ResultPath", "" );
    XRegSetValue( LOCAL_MACHINE, "/temp/Antivirus/Stats/GoReport", "N" );
}

static void WritePage( void ) {
    char path[ 1024 ], page[ 1100 ], line[ 1024 ];
    FILE *in, *out;
    Get( "/temp/Antivirus/SP/Path", path );
    snprintf( page, sizeof( page ), "%s.html", path );
    if ( ( in = fopen( path, "r" ) ) != NULL && ( out = fopen( page, "w" ) ) != NULL ) {
        fputs( "<html><body>\n", out );
        while ( fgets( line, sizeof( line ), in ) != NULL ) {
            line[ strcspn( line, "\n" ) ] = 0;
            fprintf( out, "<p>%s</p>\n", line );
        }
        fputs( "</body></html>\n", out );
        fclose( out );
        XRegSetValue( LOCAL_MACHINE, "/temp/Antivirus/SP/ResultPath", page );
    } else
        XRegSetValue( LOCAL_MACHINE, "/temp/Antivirus/SP/ResultPath", "" );
    if ( in != NULL )
        fclose( in );
    XRegSetValue( LOCAL_MACHINE, "/temp/Antivirus/SP/GoReport", "N" );
}

int main( void ) {
    for ( ;; ) {
        if ( IsSet( "/temp/Antivirus/Stats/GoReport" ) )
            WriteReport();
        if ( IsSet( "/temp/Antivirus/SP/GoReport" ) )
            WritePage();
        usleep( 50000 );
    }
}

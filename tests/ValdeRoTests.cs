/*
 * Tests CValdeRo against a value store kept in a fresh temporary directory. The constructor
 * creates the directory and points XREG_STORE at it, and Dispose deletes it. Set and Get call the
 * static XRegSetValue and XRegGetValue directly: Set seeds values and Get reads back what the
 * wrapper wrote. Each fact calls wrapper methods that return text through StringP and StringList
 * holders, and its expectations pin down defaults, clamping and key layouts. The report test also
 * needs a reportd executable next to the test assembly.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ValdeRo;
using Xunit;

public class ValdeRoTests : IDisposable {
    const int LOCAL_MACHINE = 0x7f000001;
    const string Demand = "/NetProtect/Agents/SharePoint/Demand/";
    /// <summary>
    /// The GUID in the directory name gives each test instance its own store.
    /// </summary>
    readonly string store = Path.Combine( Path.GetTempPath(), "xreg-" + Guid.NewGuid() );
    readonly CValdeRo v = new CValdeRo();
    /// <summary>
    /// Scratch holders reused across calls within one test; each assertion reads them only after
    /// the last call that fills them.
    /// </summary>
    StringP a = new StringP(), b = new StringP(), c = new StringP(), d = new StringP();

    public ValdeRoTests() {
        Directory.CreateDirectory( store );
        // Every fact runs after this constructor, so the variable names this instance's directory
        // whenever the store is touched.
        Environment.SetEnvironmentVariable( "XREG_STORE", store );
    }

    public void Dispose() {
        // The recursive delete also removes files the tests wrote there, such as countries.txt.
        Directory.Delete( store, true );
    }

    static void Set( string path, string val ) {
        CValdeRo.XRegSetValue( LOCAL_MACHINE, path, val );
    }

    static string Get( string path ) {
        // XRegGetValue is given the same 1025-byte size. A nonzero result makes Get return null,
        // which the tests read as the key being unset.
        IntPtr ptr = Marshal.AllocCoTaskMem( 1025 );
        string s = CValdeRo.XRegGetValue( LOCAL_MACHINE, path, ptr, 1025 ) == 0 ? Marshal.PtrToStringAnsi( ptr ) : null;
        Marshal.FreeCoTaskMem( ptr );
        return s;
    }

    [ Fact ]
    public void RegInitAndUninitKeepTheCounter() {
        Set( "/NetProtect/Agents/SharePoint/Init", "3" );
        // RegInit succeeds and leaves Init at 1 whatever it held before, here 3; RegUninit then
        // leaves it at 0.
        Assert.Equal( 0, v.RegInit() );
        Assert.Equal( "1", Get( "/NetProtect/Agents/SharePoint/Init" ) );
        Assert.Equal( 0, v.RegUninit() );
        Assert.Equal( "0", Get( "/NetProtect/Agents/SharePoint/Init" ) );
    }

    [ Fact ]
    public void GetStatusReadsLiveUpdateState() {
        // With no stat value, GetStatus returns -1 and reports idle at 0. A stat of 2 maps to
        // dates at 100. A value such as 150 returns 0 with the statustext and the raw number.
        Assert.Equal( -1, v.GetStatus( ref a, ref b ) );
        Assert.Equal( new[] { "idle", "0" }, new[] { a.str, b.str } );
        Set( "/temp/live/stat", "2" );
        v.GetStatus( ref a, ref b );
        Assert.Equal( new[] { "dates", "100" }, new[] { a.str, b.str } );
        Set( "/temp/live/stat", "150" );
        Set( "/temp/live/statustext", "Downloading" );
        Assert.Equal( 0, v.GetStatus( ref a, ref b ) );
        Assert.Equal( new[] { "Downloading", "150" }, new[] { a.str, b.str } );
    }

    [ Fact ]
    public void LicenceKeyIsRefused() {
        // Registration returns -1 both with and without a stored CRC. With a CRC the message is
        // Invalid and no Key is written, and even a Key set directly leaves GetRegisterValues
        // reporting Not registered.
        Assert.Equal( -1, v.DoRegister( "ABCD-1234", ref a ) );
        Set( "/NetProtect/Agents/SharePoint/CRC", "5678" );
        Assert.Equal( -1, v.DoRegister( "ABCD-1234", ref a ) );
        Assert.Equal( "Invalid", a.str );
        Assert.Null( Get( "/NetProtect/Agents/SharePoint/Key" ) );
        Set( "/NetProtect/Agents/SharePoint/Key", "ABCD-1234" );
        Assert.Equal( 0, v.GetRegisterValues( ref a, ref b, ref c ) );
        Assert.Equal( new[] { "", "Not registered", "" }, new[] { a.str, b.str, c.str } );
    }

    [ Fact ]
    public void LoadAboutListsProductsNotNamedNetProtect() {
        // Two products are seeded, and the one whose name contains NetProtect is skipped. The
        // count is therefore 2, and the first two slots hold the other product's name and version.
        Set( "/NetProtect/Versions/AV/Name", "Antivirus" );
        Set( "/NetProtect/Versions/AV/Version", "7.1" );
        Set( "/NetProtect/Versions/Core/Name", "NetProtect Core" );
        Set( "/NetProtect/Versions/Core/Version", "1.0" );
        StringList sl = new StringList();
        int count = 0;
        Assert.Equal( 0, v.LoadAbout( ref sl, ref count ) );
        Assert.Equal( 2, count );
        Assert.Equal( new[] { "Antivirus", "7.1" }, sl.list.Take( 2 ) );
    }

    [ Fact ]
    public void ForceUpdateIsSet() {
        // The update flag reads 0 in an empty store and 1 after SetForceUpdate.
        Assert.Equal( 0, v.GetUpdateSet() );
        Assert.Equal( 0, v.SetForceUpdate() );
        Assert.Equal( 1, v.GetUpdateSet() );
    }

    [ Fact ]
    public void UpdateScheduleAndSource() {
        v.SetCheckInterval( 4 );
        v.GetCheckInterval( ref a );
        Assert.Equal( "4", a.str );
        v.SetUpdateLocation( "http://mirror.local/av" );
        v.GetUpdateLocation( ref a );
        Assert.Equal( "http://mirror.local/av", a.str );
        // LastCheck holds Unix seconds, shown in local time as dd.MM.yyyy HH:mm:ss. The expected
        // string is computed the same way so it matches any time zone.
        Set( "/live/LastCheck", "1796860800" );
        Assert.Equal( 0, v.GetLastCheckUpdate( ref a, true ) );
        Assert.Equal( DateTimeOffset.FromUnixTimeSeconds( 1796860800 ).LocalDateTime.ToString( "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture ), a.str );
    }

    [ Fact ]
    public void ProxySettingsRoundTrip() {
        // An empty password round-trips as an empty string, and SetUseProxy(true) reads back as Y.
        v.SetProxySettings( "proxy.local", "8080", "bob", "" );
        v.GetProxySettings( ref a, ref b, ref c, ref d );
        Assert.Equal( new[] { "proxy.local", "8080", "bob", "" }, new[] { a.str, b.str, c.str, d.str } );
        v.SetUseProxy( true );
        v.GetIsUseProxyActive( ref a );
        Assert.Equal( "Y", a.str );
    }

    [ Fact ]
    public void RealTimeVirusReport() {
        v.SetCountry( new StringP { str = "40" } );
        v.GetCountry( ref a );
        Assert.Equal( "40", a.str );
        // The country file needs 236 lines to fill every StringList slot; the last slot, index
        // 235, holds Country 236.
        File.WriteAllLines( Path.Combine( store, "countries.txt" ), Enumerable.Range( 1, 236 ).Select( i => "Country " + i ) );
        // The RTVR path mixes a slash with a trailing backslash, yet GetCountryList is expected to
        // read countries.txt from the store.
        Set( "/NetProtect/Logger/Plugins/RTVR/Path", store + "/RTVR\\" );
        StringList sl = new StringList();
        Assert.Equal( 0, v.GetCountryList( ref sl ) );
        Assert.Equal( "Country 236", sl.list[ 235 ] );
        v.SetRTVRActive( true );
        v.GetRTVRActive( ref a );
        Assert.Equal( "Y", a.str );
    }

    [ Fact ]
    public void OnDemandScan() {
        Set( Demand + "Busy", "N" );
        // With Busy at N, Scan returns 3 and reports NO. It writes both lists under File and Site,
        // Folder as 0, Log as 1 and Start as Y.
        Assert.Equal( 3, v.Scan( new StringP { str = "a.doc;b.doc;" }, new StringP { str = "/s1;/s2;" }, "N", "1", ref a ) );
        Assert.Equal( "NO", a.str );
        Assert.Equal( new[] { "a.doc;b.doc;", "/s1;/s2;", "0", "1", "Y" },
            new[] { "File", "Site", "Folder", "Log", "Start" }.Select( k => Get( Demand + k ) ) );
        v.SetOnDemandNotifyActive( true );
        v.GetOnDemandNotifyActive( ref a );
        v.SetCurrentFile( "/s1/a.doc" );
        v.GetCurrentFile( ref b );
        v.SetCurrentProgress( "40" );
        v.GetProgressValue( ref c );
        Set( "/temp/Antivirus/SP/DemandResultPath", "/reports/demand.html" );
        v.getDemandPath( ref d );
        Assert.Equal( new[] { "Y", "/s1/a.doc", "40", "/reports/demand.html" }, new[] { a.str, b.str, c.str, d.str } );
        Set( Demand + "Busy", "Y" );
        v.GetBusyValue( ref a );
        Assert.Equal( "Y", a.str );
        // Cancel is written here because Busy is Y; with Busy at N nothing is written.
        v.SetCancelOnDemand();
        Assert.Equal( "Y", Get( Demand + "Cancel" ) );
    }

    [ Fact ]
    public void MailNotifications() {
        v.SetIsSMTPEnabled( true );
        v.GetIsSMTPEnabled( ref a );
        v.SetRegSMTPServerAndFrom( "mail.local", "av@local" );
        v.GetRegServerFrom( "SMTPServer", ref b );
        v.GetRegServerFrom( "From", ref c );
        v.SetRegEv( "Virus", "admin@local" );
        v.GetRegEv( "Virus", ref d );
        Assert.Equal( new[] { "Y", "mail.local", "av@local", "admin@local" }, new[] { a.str, b.str, c.str, d.str } );
    }

    [ Fact ]
    public void AntivirusActions() {
        v.SetRegActiveValue( false );
        v.GetRegActiveValue( ref a );
        v.SetRegFirstActionValue( "Disinfect" );
        v.GetRegFirstActionValue( ref b );
        v.SetRegSecondActionValue( "Quarantine" );
        v.GetRegSecondActionValue( ref c );
        v.SetRegQuarantineLocation( "/var/quarantine" );
        v.GetRegQuarantineLocation( ref d );
        Assert.Equal( new[] { "N", "Disinfect", "Quarantine", "/var/quarantine" }, new[] { a.str, b.str, c.str, d.str } );
    }

    [ Fact ]
    public void DefaultsWhenUnsetOrInvalid() {
        // Country defaults to 237 both when unset and when stored as 0.
        v.GetCountry( ref a );
        Assert.Equal( "237", a.str );
        Set( "/NetProtect/Logger/Plugins/RTVR/Country", "0" );
        v.GetCountry( ref a );
        Assert.Equal( "237", a.str );
        // The interval defaults to 8, and setting 0 still reads back 8.
        v.GetCheckInterval( ref a );
        Assert.Equal( "8", a.str );
        v.SetCheckInterval( 0 );
        v.GetCheckInterval( ref a );
        Assert.Equal( "8", a.str );
        v.GetUpdateLocation( ref a );
        // An empty update location falls back to the same default URL as an unset one.
        v.SetUpdateLocation( "" );
        v.GetUpdateLocation( ref b );
        Assert.Equal( new[] { "http://upgrade.vendor.example", "http://upgrade.vendor.example" }, new[] { a.str, b.str } );
        // An unparsable ProxySetts value yields four empty strings rather than an error.
        Set( "/live/ProxySetts", "garbage" );
        v.GetProxySettings( ref a, ref b, ref c, ref d );
        Assert.Equal( new[] { "", "", "", "" }, new[] { a.str, b.str, c.str, d.str } );
        // Busy reads empty, not N, when the key was never set.
        v.GetBusyValue( ref a );
        Assert.Equal( "", a.str );
    }

    [ Fact ]
    public void ScanWaitsWhileBusyAndSplitsLongLists() {
        // While Busy is Y, Scan returns 0 with YES and writes no Start key.
        Set( Demand + "Busy", "Y" );
        Assert.Equal( 0, v.Scan( new StringP { str = "a;" }, new StringP { str = "s;" }, "N", "1", ref a ) );
        Assert.Equal( "YES", a.str );
        Assert.Null( Get( Demand + "Start" ) );
        Set( Demand + "Busy", "N" );
        // With three 20-character entries per list, Scan splits them. File1 holds two file entries
        // and File2 the third, Site2 holds the third site, and Folder is 2. Plain File is left
        // unwritten.
        string f = new string( 'f', 20 ), s = new string( 's', 20 );
        v.Scan( new StringP { str = f + ";" + f + ";" + f + ";" }, new StringP { str = s + ";" + s + ";" + s + ";" }, "N", "1", ref a );
        Assert.Equal( new[] { f + ";" + f + ";", f + ";", s + ";", "2" },
            new[] { "File1", "File2", "Site2", "Folder" }.Select( k => Get( Demand + k ) ) );
        Assert.Null( Get( Demand + "File" ) );
    }

    [ Fact ]
    public void CancelOnlyWhileBusyAndEmptyEventRemoved() {
        Set( Demand + "Busy", "N" );
        // With Busy at N, SetCancelOnDemand writes no Cancel key.
        v.SetCancelOnDemand();
        Assert.Null( Get( Demand + "Cancel" ) );
        v.SetRegEv( "Virus", "admin@local" );
        // Setting an event to empty removes it, so GetRegEv returns -1 and an empty string.
        v.SetRegEv( "Virus", "" );
        Assert.Equal( -1, v.GetRegEv( "Virus", ref a ) );
        Assert.Equal( "", a.str );
    }

    [ Fact ]
    public void GenerateReportThroughTheReportServices() {
        // reportd starts from the test assembly's directory with the same XREG_STORE, and the
        // finally block kills it whether or not GenerateReport passes.
        ProcessStartInfo psi = new ProcessStartInfo( Path.Combine( Path.GetDirectoryName( typeof( ValdeRoTests ).Assembly.Location ), "reportd" ) );
        psi.UseShellExecute = false;
        psi.EnvironmentVariables[ "XREG_STORE" ] = store;
        using ( Process reportd = Process.Start( psi ) ) {
            try {
                // GenerateReport returns the path of the page in a.str. The page must show both
                // dates with no leading zeros and contain 20V.
                Assert.Equal( 0, v.GenerateReport( "2026-12-01", "2026-12-09", 1, ref a ) );
            } finally {
                reportd.Kill();
            }
        }
        string page = File.ReadAllText( a.str );
        Assert.Contains( "1.12.2026", page );
        Assert.Contains( "9.12.2026", page );
        Assert.Contains( "20V", page );
        // The four Stats request keys must be left unset once the report is done.
        Assert.All( new[] { "StartDate", "StopDate", "ReportType", "Agent" }, k => Assert.Null( Get( "/temp/Antivirus/Stats/" + k ) ) );
    }
}

/*
 * Gives managed callers an int-status API over native libraries: a hierarchical value store
 * reached through the XReg imports, a key checker and proxy-string helpers. CValdeRo keeps no
 * fields. Most methods allocate a COM task-memory buffer, read or write one value under a
 * slash-separated path, copy the ANSI text into the str field of a StringP or the list array of a
 * StringList, and free the buffer. Setters and getters pair up over the same paths, so a value
 * written by one is what its partner reads back. Reports and on-demand scans are requested by
 * writing parameter values and then a trigger flag; GenerateReport also polls that flag until it
 * turns to N.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;

namespace ValdeRo {
    /// <summary>
    /// Strings marked LPStr reach native code as null-terminated ANSI text. Each IntPtr buffer
    /// argument passed by the methods below is allocated by the caller with Marshal.AllocCoTaskMem,
    /// filled by the native call and read back with Marshal.PtrToStringAnsi. DecideOnKey writes its
    /// verdict text into its fourth argument; DoRegister and GetRegisterValues act on that text and
    /// ignore its int result.
    /// </summary>
    public class CValdeRo {
        // defines
        const int LOCAL_MACHINE = 0x7f000001;

        // functii de crc
        [ DllImport( "bdconsole.dll" ) ]
        public static extern int DecideOnKey( [ In, MarshalAs( UnmanagedType.LPStr ) ] string sKey,
            [ In, MarshalAs( UnmanagedType.LPStr ) ] string sProdID,
            [ In, MarshalAs( UnmanagedType.LPStr ) ] string sCRC, IntPtr sExpireDate );
        /// <summary>
        /// Packs server, port, user and password into one settings string in the caller's buffer.
        /// SetProxySettings stores that string only when this returns 0.
        /// </summary>
        [ DllImport( "bdconsole.dll" ) ]
        public static extern int ConstructProxySettings( [ In, MarshalAs( UnmanagedType.LPStr ) ] string sServer,
            [ In, MarshalAs( UnmanagedType.LPStr ) ] string sPort,
            [ In, MarshalAs( UnmanagedType.LPStr ) ] string sUser,
            [ In, MarshalAs( UnmanagedType.LPStr ) ] string sPassword, IntPtr sProxySettings );

        /// <summary>
        /// Reverse of ConstructProxySettings: splits the stored string into four caller buffers.
        /// GetProxySettings gives each one 512 bytes and copies them out only on a 0 result.
        /// </summary>
        [ DllImport( "bdconsole.dll" ) ]
        public static extern int GetProxySettingsFromString( [ In, MarshalAs( UnmanagedType.LPStr ) ] string iniString, IntPtr server, IntPtr port,
            IntPtr user, IntPtr pass );

        /// <summary>
        /// Returns a pointer to native text built from a number. GetLastCheckUpdate passes the
        /// parsed LastCheck or LastUpdate value and reads the result with PtrToStringAnsi.
        /// </summary>
        [ DllImport( "bdconsole.dll" ) ]
        public static extern IntPtr GetStringDataFromLong( long data );

        //xreglib
        [ DllImport( "xreglib.dll" ) ]
        public static extern int XRegInit2();
        /// <summary>
        /// RegInit calls this as many times as its stored Init count says; RegUninit calls it once.
        /// </summary>
        [ DllImport( "xreglib.dll" ) ]
        public static extern int XRegUninit();
        [ DllImport( "xreglib.dll" ) ]
        public static extern int XRegAddKey( int machine, [ In, MarshalAs( UnmanagedType.LPStr ) ] string sParent, [ In, MarshalAs( UnmanagedType.LPStr ) ] string sKey );
        /// <summary>
        /// Used by SetRegEv and GenerateReport to remove values; no caller checks its result.
        /// </summary>
        [ DllImport( "xreglib.dll" ) ]
        public static extern int XRegDelKey( int machine, [ In, MarshalAs( UnmanagedType.LPStr ) ] string val );
        /// <summary>
        /// The last path segment names the value being written. Callers treat a nonzero result as a
        /// failed write.
        /// </summary>
        [ DllImport( "xreglib.dll" ) ]
        public static extern int XRegSetValue( int machine, [ In, MarshalAs( UnmanagedType.LPStr ) ] string path, [ In, MarshalAs( UnmanagedType.LPStr ) ] string val );
        /// <summary>
        /// LoadAbout treats only a handle above zero as an open enumeration and closes it with
        /// XRegEnumClose afterwards.
        /// </summary>
        [ DllImport( "xreglib.dll" ) ]
        public static extern int XRegEnumOpen( int machine, [ In, MarshalAs( UnmanagedType.LPStr ) ] string key );
        /// <summary>
        /// Writes the next subkey name into the buffer; dim is the size offered. LoadAbout keeps
        /// reading while this returns 0.
        /// </summary>
        [ DllImport( "xreglib.dll" ) ]
        public static extern int XRegEnumRead( int machine, int enumId, IntPtr sProd, int dim );
        [ DllImport( "xreglib.dll" ) ]
        public static extern int XRegEnumClose( int machine, int enumId );
        /// <summary>
        /// size is the buffer size offered for the value text. Callers differ in what counts as
        /// failure: some test != 0, some &lt; 0, some only == -1.
        /// </summary>
        [ DllImport( "xreglib.dll" ) ]
        public static extern int XRegGetValue( int machine, [ In, MarshalAs( UnmanagedType.LPStr ) ] string path, IntPtr val, int size );

        // import report function
        [ DllImport( "statsconsoleLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall ) ]
        public static extern int RequestReport( Boolean bASorAV, int machine_id, byte cReportType, Boolean bText, [ In, MarshalAs( UnmanagedType.LPStruct ) ] CSystemTime st1,
                [ In, MarshalAs( UnmanagedType.LPStruct ) ] CSystemTime st2, int usTimeout, IntPtr path, int nMaxLength, ushort agent_id );

        /// <summary>
        /// There is nothing to set up; every method works directly against the native store and
        /// libraries.
        /// </summary>
        public CValdeRo() {
        }

        /// <summary>
        /// Brings the store's init count back to exactly one. The Init value counts
        /// initialisations; any stored count is first unwound with that many XRegUninit calls, the
        /// count is reset to 1, and a final XRegInit2 result is returned.
        /// </summary>
        public int RegInit() {
            int iRet = 0;
            int iCount = 0;
            IntPtr ptrToPrim;
            try {
                // Five bytes hold the Init count text; the same size is passed to XRegGetValue
                // below.
                ptrToPrim = Marshal.AllocCoTaskMem( 5 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            // This result is overwritten by the read below; only the XRegInit2 call at the end
            // decides the return value.
            iRet = XRegInit2();
            iRet = XRegGetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Init", ptrToPrim, 5 );
            // A nonzero read means the Init value is absent, so the key is created and the count
            // starts at 1.
            if ( iRet != 0 ) {
                XRegAddKey( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint", "Init" );
                XRegSetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Init", "1" );
                iCount = 1;
            } else {
                // Convert.ToInt32 throws FormatException if the stored text is not a number.
                // Example: a stored "3" leads to three XRegUninit calls; then the count is reset
                // to "1" and the store is initialised again below.
                iCount = Convert.ToInt32( Marshal.PtrToStringAnsi( ptrToPrim ) );
                if ( iCount != 0 ) {
                    for ( int i = 0; i < iCount; i++ )
                        XRegUninit();
                }
                XRegSetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Init", "1" );
                iCount = 1;
            }

            iRet = XRegInit2();
            return iRet;
        }

        /// <summary>
        /// Counterpart of RegInit: lowers the stored Init count by one, then uninitialises once.
        /// Example: a stored "2" is rewritten as "1". If the count cannot be read, it is left as it
        /// is, but XRegUninit still runs and its result is returned.
        /// </summary>
        public int RegUninit() {
            int iRet = 0;
            int iCount = 0;
            IntPtr ptrToPrim;
            try {
                ptrToPrim = Marshal.AllocCoTaskMem( 5 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            iRet = XRegGetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Init", ptrToPrim, 5 );
            if ( iRet == 0 ) {
                iCount = Convert.ToInt32( Marshal.PtrToStringAnsi( ptrToPrim ) );
                iCount--;
                // The decremented count is turned back into text by concatenating it with an empty
                // string before it is stored.
                XRegSetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Init", iCount + "" );
            }

            iRet = XRegUninit();
            return iRet;
        }

        /// <summary>
        /// Produces a status text and a companion code from the live status values. A failed read
        /// gives "idle" and "0". Codes 100 to 200 return the stored status text with the code as
        /// status1; code 1 gives "idle"/"0" and code 2 gives "dates"/"100". Code 0 and other codes
        /// return the code's own text and an empty status1.
        /// </summary>
        public int GetStatus( ref StringP status, ref StringP status1 ) {
            int iRet = 0;
            IntPtr ptrToStatus;
            string str;
            string str1 = "";
            int iStat = 0;
            try {
                ptrToStatus = Marshal.AllocCoTaskMem( 256 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            // The buffer holds 256 bytes, but only 32 are offered for the numeric code; the full
            // 256 are used for the status text read below.
            iRet = XRegGetValue( LOCAL_MACHINE, "/temp/live/stat", ptrToStatus, 32 );
            if ( iRet < 0 ) {
                Marshal.FreeCoTaskMem( ptrToStatus );
                status.str = "idle";
                status1.str = "0";
                return iRet;
            }
            str = Marshal.PtrToStringAnsi( ptrToStatus );
            // Convert.ToInt32 throws FormatException on non-numeric stored text.
            iStat = Convert.ToInt32( str );
            if ( iStat != 0 ) {
                // Example: a stored code "150" takes this branch, so status becomes the stored
                // status text and status1 becomes "150".
                if ( iStat >= 100 && iStat <= 200 ) {
                    iRet = XRegGetValue( LOCAL_MACHINE, "/temp/live/statustext", ptrToStatus, 256 );
                    if ( iRet < 0 ) {
                        status.str = "idle";
                        status1.str = "0";
                        return iRet;
                    }
                    str = Marshal.PtrToStringAnsi( ptrToStatus );
                    str1 = iStat + "";
                }

                // Code 2 lies outside 100 to 200, so only this switch sets its texts; any code
                // outside both cases keeps its numeric text and an empty status1.
                switch ( iStat ) {
                    case 1 :
                        str = "idle";
                        str1 = "0";
                        break;
                    case 2 :
                        str = "dates";
                        str1 = "100";
                        break;
                }
            }

            status.str = str;
            status1.str = str1;
            Marshal.FreeCoTaskMem( ptrToStatus );
            return iRet;
        }

        void printToFile( StringP sir ) {
            StreamWriter log = File.CreateText( "C:\\data6.txt" );
            log.WriteLine( "{0}", sir.str );
            log.Close();
        }

        /// <summary>
        /// Checks a licence code against the stored CRC and, if it is accepted, saves the code as
        /// the Key value. datep receives DecideOnKey's text, whether a verdict or another result.
        /// Returns 0 only when that text is neither "Invalid" nor "Expired"; a missing CRC returns
        /// -1 with datep untouched.
        /// </summary>
        public int DoRegister( string code, ref StringP datep ) {
            string s = "";
            string sdat = "";
            IntPtr ptr;

            try {
                ptr = Marshal.AllocCoTaskMem( 512 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            if ( XRegGetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/CRC", ptr, 512 ) != 0 ) {
                Marshal.FreeCoTaskMem( ptr );
                return -1;
            } else
                s = Marshal.PtrToStringAnsi( ptr );

            // The CRC text was already copied into s, so DecideOnKey can reuse the same buffer for
            // its output; the fixed product id string is passed as it stands.
            DecideOnKey( code, "11101", s, ptr );
            sdat = Marshal.PtrToStringAnsi( ptr );
            // Only the returned text decides acceptance; DecideOnKey's int result is not read.
            if ( sdat.CompareTo( "Invalid" ) == 0 || sdat.CompareTo( "Expired" ) == 0 ) {
                datep.str = sdat;
                Marshal.FreeCoTaskMem( ptr );
                return -1;
            }

            // The code is stored only after it passed the check, so GetRegisterValues later
            // rechecks this same key.
            XRegSetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Key", code );
            datep.str = sdat;
            Marshal.FreeCoTaskMem( ptr );
            return 0;
        }

        /// <summary>
        /// Re-evaluates the stored Key against the stored CRC and maps the verdict to three display
        /// strings. "Invalid" gives an empty key, "Not registered" and an empty date; "Expired"
        /// gives the key, an empty status and "Expired"; any other text gives the key, "Registered"
        /// and that text as the date. Returns 0 on every path past allocation.
        /// </summary>
        public int GetRegisterValues( ref StringP sKey, ref StringP sReg, ref StringP sDate ) {
            int iRet = 0;
            string sKeyS = "";
            string sCRC = "";
            string sDat = "";
            IntPtr ptr;

            try {
                ptr = Marshal.AllocCoTaskMem( 512 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            // A missing Key leaves both key and CRC empty; the CRC is read only when a key exists.
            if ( XRegGetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Key", ptr, 512 ) != 0 ) {
                sKeyS = "";
            } else {
                sKeyS = Marshal.PtrToStringAnsi( ptr );
                if ( XRegGetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/CRC", ptr, 512 ) != 0 ) {
                    sCRC = "";
                } else
                    sCRC = Marshal.PtrToStringAnsi( ptr );
            }
            // DecideOnKey runs even when the key and CRC are empty strings; its text still drives
            // the mapping below.
            DecideOnKey( sKeyS, "11101", sCRC, ptr );
            sDat = Marshal.PtrToStringAnsi( ptr );
            if ( sDat.CompareTo( "Invalid" ) == 0 ) {
                sKey.str = "";
                sReg.str = "Not registered";
                sDate.str = "";
            } else if ( sDat.CompareTo( "Expired" ) == 0 ) {
                sKey.str = sKeyS;
                sReg.str = "";
                sDate.str = "Expired";
            } else {
                sKey.str = sKeyS;
                sReg.str = "Registered";
                sDate.str = sDat;
            }

            Marshal.FreeCoTaskMem( ptr );
            return iRet;
        }

        /// <summary>
        /// Lists installed component names and versions as consecutive pairs in sl.list and sets
        /// count to the number of slots used. Example: two subkeys named A and B with versions give
        /// [A, vA, B, vB] and count 4. The list array must already be large enough for every entry.
        /// </summary>
        public int LoadAbout( ref StringList sl, ref int count ) {
            int iRet = 0;
            int i = 0;
            int iOpen = 0;
            string sk;
            string skname;
            string skvers;
            IntPtr ptr;
            string val;

            try {
                ptr = Marshal.AllocCoTaskMem( 512 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            // Without a positive handle the loop is skipped and count ends at 0.
            iOpen = XRegEnumOpen( LOCAL_MACHINE, "/NetProtect/Versions" );
            if ( iOpen > 0 ) {
                while ( XRegEnumRead( LOCAL_MACHINE, iOpen, ptr, 32 ) == 0 ) {
                    // The subkey name is copied out first, because the same buffer is reused for
                    // the Name and Version reads and for the next enumeration step.
                    sk = Marshal.PtrToStringAnsi( ptr );
                    val = "/NetProtect/Versions/" + sk + "/Name";
                    if ( XRegGetValue( LOCAL_MACHINE, val, ptr, 128 ) >= 0 ) {
                        skname = Marshal.PtrToStringAnsi( ptr );
                        // Entries whose Name starts with the fixed prefix are left out of the
                        // list.
                        if ( !skname.StartsWith( "NetProtect" ) ) {
                            sl.list[i] = skname;
                            i++;
                            val = "/NetProtect/Versions/" + sk + "/Version";
                            // If a Version cannot be read, the name is stored without its partner,
                            // so the next name follows it directly and the pairing shifts.
                            if ( XRegGetValue( LOCAL_MACHINE, val, ptr, 256 ) >= 0 ) {
                                skvers = Marshal.PtrToStringAnsi( ptr );
                                sl.list[i] = skvers;
                                i++;
                            }
                        }
                    }
                }
                XRegEnumClose( LOCAL_MACHINE, iOpen );
            }
            // count is the number of list slots written, not the number of components.
            count = i;
            Marshal.FreeCoTaskMem( ptr );
            return iRet;
        }

        /// <summary>
        /// Returns 1 while the update-request value reads exactly "go", which SetForceUpdate
        /// writes, and 0 for any other text or a missing value.
        /// </summary>
        public int GetUpdateSet() {
            IntPtr ptr;

            try {
                ptr = Marshal.AllocCoTaskMem( 15 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            if ( XRegGetValue( LOCAL_MACHINE, "/temp/live/cupdate", ptr, 15 ) == 0 ) {
                if ( Marshal.PtrToStringAnsi( ptr ).CompareTo( "go" ) == 0 ) {
                    Marshal.FreeCoTaskMem( ptr );
                    return 1;
                }
            }
            Marshal.FreeCoTaskMem( ptr );
            return 0;
        }

        /// <summary>
        /// Reads the stored country code into val. A missing value or "0" is replaced by the fixed
        /// default "237". Always returns 0 once the buffer is allocated.
        /// </summary>
        public int GetCountry( ref StringP val ) {
            int iRet = 0;
            IntPtr ptr;

            try {
                ptr = Marshal.AllocCoTaskMem( 15 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            if ( XRegGetValue( LOCAL_MACHINE, "/NetProtect/Logger/Plugins/RTVR/Country", ptr, 15 ) != 0 )
                val.str = "237";
            else {
                val.str = Marshal.PtrToStringAnsi( ptr );
                if ( val.str.CompareTo( "0" ) == 0 )
                    val.str = "237";
            }
            Marshal.FreeCoTaskMem( ptr );
            return iRet;
        }

        /// <summary>
        /// path is cleared up front, so a caller sees an empty string alongside the -1 when the
        /// demand result path is missing.
        /// </summary>
        public int getDemandPath( ref StringP path ) {
            int iRet = 0;
            path.str = "";
            IntPtr ptr;

            try {
                ptr = Marshal.AllocCoTaskMem( 1025 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            if ( XRegGetValue( LOCAL_MACHINE, "/temp/Antivirus/SP/DemandResultPath", ptr, 1025 ) != 0 ) {
                Marshal.FreeCoTaskMem( ptr );
                return -1;
            } else
                path.str = Marshal.PtrToStringAnsi( ptr );
            Marshal.FreeCoTaskMem( ptr );
            return iRet;
        }

        /// <summary>
        /// Fills sl.list with the first 236 lines of countries.txt, which is found next to the
        /// configured plugin path. A missing Path value returns -1.
        /// </summary>
        public int GetCountryList( ref StringList sl ) {
            int iRet = 0;
            int count = 0;
            IntPtr ptr;
            string path = "";
            string s1 = "";
            int iLastSlash;

            try {
                ptr = Marshal.AllocCoTaskMem( 1025 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            if ( XRegGetValue( LOCAL_MACHINE, "/NetProtect/Logger/Plugins/RTVR/Path", ptr, 1025 ) != 0 ) {
                Marshal.FreeCoTaskMem( ptr );
                return -1;
            } else
                path = Marshal.PtrToStringAnsi( ptr );

            if ( path.Length > 0 ) {
                iLastSlash = path.LastIndexOf( "\\" );
                // Drops the last backslash and the four characters before it. Example:
                // "C:\app\tool\x.dll" yields "C:\app\", so the file read is
                // "C:\app\countries.txt".
                s1 = path.Substring( 0, iLastSlash - 4 );
                s1 += "countries.txt";
            }

            // With an empty Path value s1 stays empty, and File.OpenText throws for an empty path.
            StreamReader sr = File.OpenText( s1 );
            // Exactly 236 lines are read; once the file runs out, StreamReader.ReadLine returns
            // null for the remaining slots. sl.list needs at least 236 entries.
            for ( count = 0; count < 236; count++ ) {
                sl.list[count] = sr.ReadLine();
            }
            sr.Close();
            return iRet;
        }

        /// <summary>
        /// Builds a report in two handshakes. Stage one writes the Stats parameters and GoReport
        /// "Y", then polls GoReport until it starts with "N" and reads Stats ResultPath. Stage two
        /// hands that path to SP/Path, sets SP/GoReport "Y", polls the same way and returns
        /// SP/ResultPath in retPath. Return codes: -1 allocation, -2 failed write, -3 failed read
        /// or empty stage-one path, -6 empty final path, -10 timeout, 0 success.
        /// </summary>
        public int GenerateReport( string startDate, string endDate, int repType, ref StringP retPath ) {
            // 12000 milliseconds of budget with 100 ms sleeps allows 120 polls per stage.
            int timeout = 12000;
            string s1;
            CSystemTime st1 = new CSystemTime( startDate );
            CSystemTime st2 = new CSystemTime( endDate );

            retPath.str = "";

            IntPtr ptrS;
            try {
                ptrS = Marshal.AllocCoTaskMem( 1025 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            if ( XRegSetValue( LOCAL_MACHINE, "/temp/Antivirus/Stats/ReportPath", "Reports" ) != 0 ) {
                Marshal.FreeCoTaskMem( ptrS );
                return -2;
            }

            // Dates are stored as the CSystemTime day, month and year fields joined with dots.
            if ( XRegSetValue( LOCAL_MACHINE, "/temp/Antivirus/Stats/StartDate", "" + st1.wDay + "." + st1.wMonth + "." + st1.wYear ) != 0 ) {
                Marshal.FreeCoTaskMem( ptrS );
                return -2;
            }

            if ( XRegSetValue( LOCAL_MACHINE, "/temp/Antivirus/Stats/StopDate", "" + st2.wDay + "." + st2.wMonth + "." + st2.wYear ) != 0 ) {
                Marshal.FreeCoTaskMem( ptrS );
                return -2;
            }

            if ( XRegSetValue( LOCAL_MACHINE, "/temp/Antivirus/Stats/Agent", "2" ) != 0 ) {
                Marshal.FreeCoTaskMem( ptrS );
                return -2;
            }

            // Only repType 0, 1 and 2 write a ReportType; other values leave it unwritten.
            switch ( repType ) {
                case 0:
                    if ( XRegSetValue( LOCAL_MACHINE, "/temp/Antivirus/Stats/ReportType", "10V" ) != 0 ) {
                        Marshal.FreeCoTaskMem( ptrS );
                        return -2;
                    }
                    break;
                case 1:
                    if ( XRegSetValue( LOCAL_MACHINE, "/temp/Antivirus/Stats/ReportType", "20V" ) != 0 ) {
                        Marshal.FreeCoTaskMem( ptrS );
                        return -2;
                    }
                    break;
                case 2:
                    if ( XRegSetValue( LOCAL_MACHINE, "/temp/Antivirus/Stats/ReportType", "50V" ) != 0 ) {
                        Marshal.FreeCoTaskMem( ptrS );
                        return -2;
                    }
                    break;
            }

            // The trigger is written last, so every parameter above is already in place when
            // GoReport becomes "Y".
            if ( XRegSetValue( LOCAL_MACHINE, "/temp/Antivirus/Stats/GoReport", "Y" ) != 0 ) {
                Marshal.FreeCoTaskMem( ptrS );
                return -2;
            }

            while ( timeout > 0 ) {
                // A failed read aborts with -3 and removes the parameter values, just as the
                // normal exit path does.
                if ( XRegGetValue( LOCAL_MACHINE, "/temp/Antivirus/Stats/GoReport", ptrS, 10 ) != 0 ) {
                    Marshal.FreeCoTaskMem( ptrS );
                    XRegDelKey( LOCAL_MACHINE, "/temp/Antivirus/Stats/StartDate" );
                    XRegDelKey( LOCAL_MACHINE, "/temp/Antivirus/Stats/StopDate" );
                    XRegDelKey( LOCAL_MACHINE, "/temp/Antivirus/Stats/ReportType" );
                    XRegDelKey( LOCAL_MACHINE, "/temp/Antivirus/Stats/Agent" );
                    return -3;
                }
                s1 = Marshal.PtrToStringAnsi( ptrS );
                // Only a value starting with "N" ends the wait early; any other text, including
                // "Y", keeps polling.
                if ( s1.StartsWith( "N" ) )
                    break;
                else {
                    try {
                        Thread.Sleep( 100 );
                    } catch ( Exception ex ) {
                    }
                    // The budget only reaches 0 when no "N" was seen, so a positive timeout after
                    // the loop means the first stage answered.
                    timeout -= 100;
                }
            }
            // Parameters are removed whether the wait succeeded or timed out; ReportPath and
            // GoReport are left in place.
            XRegDelKey( LOCAL_MACHINE, "/temp/Antivirus/Stats/StartDate" );
            XRegDelKey( LOCAL_MACHINE, "/temp/Antivirus/Stats/StopDate" );
            XRegDelKey( LOCAL_MACHINE, "/temp/Antivirus/Stats/ReportType" );
            XRegDelKey( LOCAL_MACHINE, "/temp/Antivirus/Stats/Agent" );
            if ( timeout > 0 ) {
                if ( XRegGetValue( LOCAL_MACHINE, "/temp/Antivirus/Stats/ResultPath", ptrS, 1024 ) != 0 ) {
                    Marshal.FreeCoTaskMem( ptrS );
                    return -3;
                } else {
                    s1 = Marshal.PtrToStringAnsi( ptrS );
                    // An empty stage-one result path counts as failure (-3) and stage two is never
                    // started.
                    if ( s1.Length > 0 ) {
                        if ( XRegSetValue( LOCAL_MACHINE, "/temp/Antivirus/SP/Path", s1 ) != 0 ) {
                            Marshal.FreeCoTaskMem( ptrS );
                            return -2;
                        }
                        if ( XRegSetValue( LOCAL_MACHINE, "/temp/Antivirus/SP/GoReport", "Y" ) != 0 ) {
                            Marshal.FreeCoTaskMem( ptrS );
                            return -2;
                        }
                        // The budget is reset, so the second stage gets its own 120 polls.
                        timeout = 12000;
                        while ( timeout > 0 ) {
                            if ( XRegGetValue( LOCAL_MACHINE, "/temp/Antivirus/SP/GoReport", ptrS, 10 ) != 0 ) {
                                Marshal.FreeCoTaskMem( ptrS );
                                return -3;
                            }
                            s1 = Marshal.PtrToStringAnsi( ptrS );
                            if ( s1.StartsWith( "N" ) )
                                break;
                            else {
                                try {
                                    Thread.Sleep( 100 );
                                } catch ( Exception ex ) {
                                }
                                timeout -= 100;
                            }
                        }

                        // A zero budget here means stage two never answered, which returns -10.
                        if ( timeout > 0 ) {
                            if ( XRegGetValue( LOCAL_MACHINE, "/temp/Antivirus/SP/ResultPath", ptrS, 1024 ) != 0 ) {
                                Marshal.FreeCoTaskMem( ptrS );
                                return -3;
                            }
                            s1 = Marshal.PtrToStringAnsi( ptrS );
                            if ( s1.Length > 0 )
                                retPath.str = s1;
                            else {
                                Marshal.FreeCoTaskMem( ptrS );
                                return -6;
                            }
                        } else {
                            Marshal.FreeCoTaskMem( ptrS );
                            return -10;
                        }
                        Marshal.FreeCoTaskMem( ptrS );
                        return 0;
                    } else {
                        Marshal.FreeCoTaskMem( ptrS );
                        return -3;
                    }
                }
            }
            Marshal.FreeCoTaskMem( ptrS );
            return -10;
        }

        /// <summary>
        /// index is a number of hours, stored as seconds. Example: index 8 stores "28800", which
        /// GetCheckInterval reads back as "8".
        /// </summary>
        public int SetCheckInterval( int index ) {
            int iRet = 0;

            iRet = XRegSetValue( LOCAL_MACHINE, "/live/CheckSecs", Convert.ToString( index * 3600 ) );
            return iRet;
        }

        /// <summary>
        /// Stores the update location text as given; GetUpdateLocation returns it when it is not
        /// empty.
        /// </summary>
        public int SetUpdateLocation( string newLoc ) {
            int iRet = 0;

            iRet = XRegSetValue( LOCAL_MACHINE, "/live/mainlocation", newLoc );
            return iRet;
        }

        /// <summary>
        /// Returns 0 whether or not the settings string could be built or stored; when
        /// ConstructProxySettings fails, the old ProxySetts value stays.
        /// </summary>
        public int SetProxySettings( string sServer, string sPort, string sUser, string sPass ) {
            string sProx = "";
            IntPtr ptrSet;

            try {
                ptrSet = Marshal.AllocCoTaskMem( 512 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            if ( ConstructProxySettings( sServer, sPort, sUser, sPass, ptrSet ) == 0 ) {
                sProx = Marshal.PtrToStringAnsi( ptrSet );
                XRegSetValue( LOCAL_MACHINE, "/live/ProxySetts", sProx );
            }
            Marshal.FreeCoTaskMem( ptrSet );
            return 0;
        }

        /// <summary>
        /// Stores "Y" or "N" for the proxy switch and returns 0 regardless of the write result.
        /// </summary>
        public int SetUseProxy( bool use ) {
            if ( use )
                XRegSetValue( LOCAL_MACHINE, "/live/ProxyOn", "Y" );
            else
                XRegSetValue( LOCAL_MACHINE, "/live/ProxyOn", "N" );

            return 0;
        }

        /// <summary>
        /// Writes the "go" flag that GetUpdateSet reports as 1.
        /// </summary>
        public int SetForceUpdate() {
            int iRet = 0;

            iRet = XRegSetValue( LOCAL_MACHINE, "/temp/live/cupdate", "go" );
            return iRet;
        }

        /// <summary>
        /// Stores the action text as given; GetRegFirstActionValue reads it back with an 11-byte
        /// buffer.
        /// </summary>
        public int SetRegFirstActionValue( string val ) {
            int iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Plugins/AV/FirstAction", val );
            return iRet;
        }

        public int SetRegSecondActionValue( string val ) {
            int iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Plugins/AV/SecondAction", val );
            return iRet;
        }

        /// <summary>
        /// Stores "Y" or "N" and returns the write result.
        /// </summary>
        public int SetRegActiveValue( bool isActive ) {
            int iRet;

            if ( isActive )
                iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Active", "Y" );
            else
                iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Active", "N" );
            return iRet;
        }

        public int SetRegQuarantineLocation( string val ) {
            int iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Plugins/AV/QuarDir", val );
            return iRet;
        }

        /// <summary>
        /// The first write's result is overwritten, so the return value reflects only the From
        /// write.
        /// </summary>
        public int SetRegSMTPServerAndFrom( string sServ, string sFrom ) {
            int iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Logger/Plugins/MNsmtp/SMTPServer", sServ );
            iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Logger/Plugins/MNsmtp/From", sFrom );
            return iRet;
        }

        public int SetIsSMTPEnabled( bool isEnabled ) {
            int iRet = 0;

            if ( isEnabled )
                iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Logger/Plugins/MNsmtp/Enable", "Y" );
            else
                iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Logger/Plugins/MNsmtp/Enable", "N" );
            return iRet;
        }

        /// <summary>
        /// Replaces one named value under the SMTP plugin key. The old value is deleted first, and
        /// an empty val leaves it deleted and returns 0, which clears the setting.
        /// </summary>
        public int SetRegEv( string ev, string val ) {
            int iRet = 0;
            string vals;

            vals = "/NetProtect/Logger/Plugins/MNsmtp/" + ev;
            XRegDelKey( LOCAL_MACHINE, vals );
            if ( val.CompareTo( "" ) != 0 )
                iRet = XRegSetValue( LOCAL_MACHINE, vals, val );
            return iRet;
        }

        /// <summary>
        /// check picks LastCheck (true) or LastUpdate (false). The stored text is parsed as a
        /// 64-bit number and turned into display text by GetStringDataFromLong. On a failed read
        /// lCheck is left unchanged and the read result is returned.
        /// </summary>
        public int GetLastCheckUpdate( ref StringP lCheck, bool check ) {
            int iRet = 0;
            string s = "";
            IntPtr ptr;

            try {
                ptr = Marshal.AllocCoTaskMem( 512 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }


            if ( check )
                iRet = XRegGetValue( LOCAL_MACHINE, "/live/LastCheck", ptr, 512 );
            else
                iRet = XRegGetValue( LOCAL_MACHINE, "/live/LastUpdate", ptr, 512 );

            if ( iRet == 0 ) {
                s = Marshal.PtrToStringAnsi( ptr );
                // Convert.ToInt64 throws FormatException if the stored text is not a number.
                lCheck.str = Marshal.PtrToStringAnsi( GetStringDataFromLong( Convert.ToInt64( s ) ) );
            }
            Marshal.FreeCoTaskMem( ptr );
            return iRet;
        }

        /// <summary>
        /// Reports the check interval in whole hours. A missing value or one at or below zero falls
        /// back to 28800 seconds, shown as "8".
        /// </summary>
        public int GetCheckInterval( ref StringP val ) {
            int iRet = 0;
            string s = "";
            int iSecs = 0, iHours = 0;
            IntPtr ptr;

            try {
                ptr = Marshal.AllocCoTaskMem( 512 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            if ( XRegGetValue( LOCAL_MACHINE, "/live/CheckSecs", ptr, 512 ) == 0 ) {
                s = Marshal.PtrToStringAnsi( ptr );
                iSecs = Convert.ToInt32( s );
                if ( iSecs <= 0 )
                    iSecs = 28800;
            } else
                iSecs = 28800;

            // Integer division drops partial hours. Example: "5400" seconds gives "1".
            iHours = iSecs / 3600;
            val.str = iHours.ToString();
            Marshal.FreeCoTaskMem( ptr );
            return iRet;
        }

        /// <summary>
        /// A missing or empty location yields a fixed default URL instead; always returns 0 once
        /// the buffer is allocated.
        /// </summary>
        public int GetUpdateLocation( ref StringP val ) {
            int iRet = 0;
            string s = "";
            IntPtr ptr;

            try {
                ptr = Marshal.AllocCoTaskMem( 512 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            if ( XRegGetValue( LOCAL_MACHINE, "/live/mainlocation", ptr, 512 ) == 0 ) {
                s = Marshal.PtrToStringAnsi( ptr );
                if ( s.Length != 0 )
                    val.str = s;
                else
                    val.str = "http://upgrade.vendor.example";
            } else
                val.str = "http://upgrade.vendor.example";
            Marshal.FreeCoTaskMem( ptr );

            return iRet;
        }

        /// <summary>
        /// Splits the stored proxy string into server, port, user and password. A missing string,
        /// or one GetProxySettingsFromString rejects, sets all four to empty strings. Returns 0 in
        /// both cases.
        /// </summary>
        public int GetProxySettings( ref StringP svr, ref StringP port, ref StringP usr, ref StringP pass ) {
            int iRet = 0;
            string str = "";
            IntPtr ptr1, ptr2, ptr3, ptr4, ptr5;

            try {
                ptr1 = Marshal.AllocCoTaskMem( 512 );
                ptr2 = Marshal.AllocCoTaskMem( 512 );
                ptr3 = Marshal.AllocCoTaskMem( 512 );
                ptr4 = Marshal.AllocCoTaskMem( 512 );
                ptr5 = Marshal.AllocCoTaskMem( 512 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            if ( XRegGetValue( LOCAL_MACHINE, "/live/ProxySetts", ptr5, 512 ) == 0 ) {
                str = Marshal.PtrToStringAnsi( ptr5 );
                if ( GetProxySettingsFromString( str, ptr1, ptr2, ptr3, ptr4 ) == 0 ) {
                    svr.str = Marshal.PtrToStringAnsi( ptr1 );
                    port.str = Marshal.PtrToStringAnsi( ptr2 );
                    usr.str = Marshal.PtrToStringAnsi( ptr3 );
                    pass.str = Marshal.PtrToStringAnsi( ptr4 );
                } else {
                    svr.str = "";
                    port.str = "";
                    usr.str = "";
                    pass.str = "";
                }
            } else {
                svr.str = "";
                port.str = "";
                usr.str = "";
                pass.str = "";
            }

            Marshal.FreeCoTaskMem( ptr1 );
            Marshal.FreeCoTaskMem( ptr2 );
            Marshal.FreeCoTaskMem( ptr3 );
            Marshal.FreeCoTaskMem( ptr4 );
            Marshal.FreeCoTaskMem( ptr5 );

            return iRet;
        }

        /// <summary>
        /// The 2-byte buffer holds one character and its terminator; a missing value reads as "N".
        /// </summary>
        public int GetIsUseProxyActive( ref StringP isActive ) {
            int iRet = 0;
            IntPtr ptrSet;

            try {
                ptrSet = Marshal.AllocCoTaskMem( 2 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            if ( XRegGetValue( LOCAL_MACHINE, "/live/ProxyOn", ptrSet, 2 ) == 0 ) {
                isActive.str = Marshal.PtrToStringAnsi( ptrSet );
            } else {
                isActive.str = "N";
            }
            Marshal.FreeCoTaskMem( ptrSet );
            return iRet;
        }

        /// <summary>
        /// Stores the country code text; GetCountry treats a stored "0" as the fixed default.
        /// </summary>
        public int SetCountry( StringP sCountry ) {
            int iRet = 0;

            iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Logger/Plugins/RTVR/Country", sCountry.str );

            return iRet;
        }

        /// <summary>
        /// Stores "Y" or "N"; GetRTVRActive reduces any stored text to these two values.
        /// </summary>
        public int SetRTVRActive( bool bActive ) {
            int iRet = 0;

            if ( bActive )
                iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Logger/Plugins/RTVR/Enable", "Y" );
            else
                iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Logger/Plugins/RTVR/Enable", "N" );

            return iRet;
        }

        /// <summary>
        /// Stores "Y" or "N" for on-demand notification.
        /// </summary>
        public int SetOnDemandNotifyActive( bool bActive ) {
            int iRet = 0;

            if ( bActive )
                iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Demand/Notify", "Y" );
            else
                iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Demand/Notify", "N" );

            return iRet;
        }

        /// <summary>
        /// Requests cancellation only while a scan is busy: Cancel is set to "Y" only when Busy
        /// starts with "Y". Returns 0 when nothing was requested, including when Busy cannot be
        /// read.
        /// </summary>
        public int SetCancelOnDemand() {
            int iRet = 0;
            string s = "";
            IntPtr ptr;

            try {
                ptr = Marshal.AllocCoTaskMem( 2 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            // Unlike most readers here, any non-negative read result counts as success.
            if ( XRegGetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Demand/Busy", ptr, 2 ) >= 0 ) {
                s = Marshal.PtrToStringAnsi( ptr );
                if ( s.StartsWith( "Y" ) )
                    iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Demand/Cancel", "Y" );
            }
            Marshal.FreeCoTaskMem( ptr );
            return iRet;
        }

        /// <summary>
        /// Normalises the stored flag: text starting with "Y" gives "Y", anything else or a failed
        /// read gives "N".
        /// </summary>
        public int GetRTVRActive( ref StringP sp ) {
            int iRet = 0;
            string s = "";
            IntPtr ptrSet;

            try {
                ptrSet = Marshal.AllocCoTaskMem( 15 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            if ( XRegGetValue( LOCAL_MACHINE, "/NetProtect/Logger/Plugins/RTVR/Enable", ptrSet, 15 ) != 0 )
                sp.str = "N";
            else {
                s = Marshal.PtrToStringAnsi( ptrSet );
                if ( s.StartsWith( "Y" ) )
                    sp.str = "Y";
                else
                    sp.str = "N";
            }
            Marshal.FreeCoTaskMem( ptrSet );
            return iRet;
        }

        /// <summary>
        /// Returns the stored single character as is, or "N" when the value cannot be read.
        /// </summary>
        public int GetOnDemandNotifyActive( ref StringP sp ) {
            int iRet = 0;
            IntPtr ptrSet;

            try {
                ptrSet = Marshal.AllocCoTaskMem( 2 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            if ( XRegGetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Demand/Notify", ptrSet, 2 ) != 0 )
                sp.str = "N";
            else
                sp.str = Marshal.PtrToStringAnsi( ptrSet );
            Marshal.FreeCoTaskMem( ptrSet );
            return iRet;
        }

        /// <summary>
        /// ev names the value under the SMTP plugin key, the same naming SetRegEv uses; a failed
        /// read gives an empty string and the nonzero read code.
        /// </summary>
        public int GetRegEv( string ev, ref StringP v ) {
            int iRet = 0;
            string vals = "";
            IntPtr ptr;

            try {
                ptr = Marshal.AllocCoTaskMem( 512 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            vals = "/NetProtect/Logger/Plugins/MNsmtp/" + ev;
            iRet = XRegGetValue( LOCAL_MACHINE, vals, ptr, 512 );
            if ( iRet != 0 ) {
                Marshal.FreeCoTaskMem( ptr );
                v.str = "";
                return iRet;
            }
            v.str = Marshal.PtrToStringAnsi( ptr );
            Marshal.FreeCoTaskMem( ptr );
            return iRet;
        }

        /// <summary>
        /// Only a read result of exactly -1 counts as failure and leaves v untouched; any other
        /// result copies the buffer text and is returned.
        /// </summary>
        public int GetIsSMTPEnabled( ref StringP v ) {
            int iRet = 0;
            IntPtr ptrTemp;

            try {
                ptrTemp = Marshal.AllocCoTaskMem( 2 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            iRet = XRegGetValue( LOCAL_MACHINE, "/NetProtect/Logger/Plugins/MNsmtp/Enable", ptrTemp, 2 );
            if ( iRet == -1 ) {
                Marshal.FreeCoTaskMem( ptrTemp );
                return iRet;
            }
            v.str = Marshal.PtrToStringAnsi( ptrTemp );
            Marshal.FreeCoTaskMem( ptrTemp );
            return iRet;
        }

        /// <summary>
        /// Same read as GetRegEv; sChoice names the value, for example SMTPServer or From as
        /// written by SetRegSMTPServerAndFrom.
        /// </summary>
        public int GetRegServerFrom( string sChoice, ref StringP v ) {
            int iRet = 0;
            string vals = "";
            IntPtr ptr;

            try {
                ptr = Marshal.AllocCoTaskMem( 512 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            vals = "/NetProtect/Logger/Plugins/MNsmtp/" + sChoice;
            iRet = XRegGetValue( LOCAL_MACHINE, vals, ptr, 512 );
            if ( iRet != 0 ) {
                Marshal.FreeCoTaskMem( ptr );
                v.str = "";
                return iRet;
            }
            v.str = Marshal.PtrToStringAnsi( ptr );
            Marshal.FreeCoTaskMem( ptr );
            return iRet;
        }

        /// <summary>
        /// As with GetIsSMTPEnabled, only -1 skips the copy and leaves v unchanged.
        /// </summary>
        public int GetRegQuarantineLocation( ref StringP v ) {
            int iRet = 0;
            IntPtr ptr;

            try {
                ptr = Marshal.AllocCoTaskMem( 256 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            iRet = XRegGetValue( LOCAL_MACHINE, "/NetProtect/Plugins/AV/QuarDir", ptr, 256 );
            if ( iRet == -1 ) {
                Marshal.FreeCoTaskMem( ptr );
                return iRet;
            }
            v.str = Marshal.PtrToStringAnsi( ptr );
            Marshal.FreeCoTaskMem( ptr );
            return iRet;
        }

        /// <summary>
        /// Reads the one-character Active flag written by SetRegActiveValue; only -1 leaves v
        /// unchanged.
        /// </summary>
        public int GetRegActiveValue( ref StringP v ) {
            int iRet = 0;
            IntPtr ptr;

            try {
                ptr = Marshal.AllocCoTaskMem( 2 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            iRet = XRegGetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Active", ptr, 2 );
            if ( iRet == -1 ) {
                Marshal.FreeCoTaskMem( ptr );
                return iRet;
            }
            v.str = Marshal.PtrToStringAnsi( ptr );
            Marshal.FreeCoTaskMem( ptr );
            return iRet;
        }

        /// <summary>
        /// The 11-byte buffer and size bound the text read back for the first action; only -1
        /// leaves v unchanged.
        /// </summary>
        public int GetRegFirstActionValue( ref StringP v ) {
            int iRet = 0;
            IntPtr ptr;

            try {
                ptr = Marshal.AllocCoTaskMem( 11 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            iRet = XRegGetValue( LOCAL_MACHINE, "/NetProtect/Plugins/AV/FirstAction", ptr, 11 );
            if ( iRet == -1 ) {
                Marshal.FreeCoTaskMem( ptr );
                return iRet;
            }
            v.str = Marshal.PtrToStringAnsi( ptr );
            Marshal.FreeCoTaskMem( ptr );
            return iRet;
        }

        /// <summary>
        /// Same as GetRegFirstActionValue, for the second action value.
        /// </summary>
        public int GetRegSecondActionValue( ref StringP v ) {
            int iRet = 0;
            IntPtr ptr;

            try {
                ptr = Marshal.AllocCoTaskMem( 11 );
            } catch ( OutOfMemoryException oome ) {
                return -1;
            }

            iRet = XRegGetValue( LOCAL_MACHINE, "/NetProtect/Plugins/AV/SecondAction", ptr, 11 );
            if ( iRet == -1 ) {
                Marshal.FreeCoTaskMem( ptr );
                return iRet;
            }
            v.str = Marshal.PtrToStringAnsi( ptr );
            Marshal.FreeCoTaskMem( ptr );
            return iRet;
        }

        /// <summary>
        /// Reads the scan progress text into a 4-byte buffer. A failed read is reported as "0" with
        /// a 0 result, so callers see no error; only a failed allocation returns -1.
        /// </summary>
        public int GetProgressValue( ref StringP progr ) {
            int iRet = 0;
            IntPtr ptr;

            try {
                ptr = Marshal.AllocCoTaskMem( 4 );
            } catch ( OutOfMemoryException oome ) {
                progr.str = "0";
                return -1;
            }

            iRet = XRegGetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Demand/Progress", ptr, 4 );
            if ( iRet < 0 ) {
                Marshal.FreeCoTaskMem( ptr );
                progr.str = "0";
                return 0;
            }
            progr.str = Marshal.PtrToStringAnsi( ptr );
            Marshal.FreeCoTaskMem( ptr );
            return iRet;
        }

        /// <summary>
        /// Reads the one-character Busy flag. A failed read gives an empty string and 0; a failed
        /// allocation gives an empty string and -1.
        /// </summary>
        public int GetBusyValue( ref StringP busy ) {
            int iRet = 0;
            IntPtr ptr;

            try {
                ptr = Marshal.AllocCoTaskMem( 2 );
            } catch ( OutOfMemoryException oome ) {
                busy.str = "";
                return -1;
            }

            iRet = XRegGetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Demand/Busy", ptr, 2 );
            if ( iRet < 0 ) {
                Marshal.FreeCoTaskMem( ptr );
                busy.str = "";
                return 0;
            }
            busy.str = Marshal.PtrToStringAnsi( ptr );
            Marshal.FreeCoTaskMem( ptr );
            return iRet;
        }

        /// <summary>
        /// Stores the name of the file being scanned; GetCurrentFile reads it back.
        /// </summary>
        public int SetCurrentFile( string fName ) {
            int iRet = 0;

            iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Demand/CurrentFile", fName );
            return iRet;
        }

        /// <summary>
        /// Stores progress text; GetProgressValue reads it back into a 4-byte buffer.
        /// </summary>
        public int SetCurrentProgress( string progress ) {
            int iRet = 0;

            iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Demand/Progress", progress );
            return iRet;
        }

        /// <summary>
        /// A failed read gives an empty string and a 0 result rather than an error code.
        /// </summary>
        public int GetCurrentFile( ref StringP file ) {
            int iRet = 0;
            IntPtr ptr;

            try {
                ptr = Marshal.AllocCoTaskMem( 512 );
            } catch ( OutOfMemoryException oome ) {
                file.str = "";
                return -1;
            }

            iRet = XRegGetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Demand/CurrentFile", ptr, 512 );
            if ( iRet < 0 ) {
                Marshal.FreeCoTaskMem( ptr );
                file.str = "";
                return 0;
            }
            file.str = Marshal.PtrToStringAnsi( ptr );
            Marshal.FreeCoTaskMem( ptr );
            return iRet;
        }

        /// <summary>
        /// Queues an on-demand scan unless one is busy. fName and sName are ';'-separated lists in
        /// parallel. Entries are packed into File/Site chunks, then Folder, Log and Start are
        /// written. isBusy is "YES" when Busy reads "Y" or cannot be read, otherwise "NO". Returns
        /// the number of pieces in fName after splitting.
        /// </summary>
        public int Scan( StringP fName, StringP sName, string isFolder, string logOption, ref StringP isBusy ) {
            int iRet = 0;
            IntPtr ptr;
            StringP s1 = new StringP();
            string[] strs1;
            string[] strs2;
            string files = "";
            string sites = "";
            int iFolder = 0;
            int i;

            try {
                ptr = Marshal.AllocCoTaskMem( 2 );
            } catch ( OutOfMemoryException oome ) {
                isBusy.str = "YES";
                return -1;
            }

            // A failed Busy read is treated as busy, so no scan is started.
            iRet = XRegGetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Demand/Busy", ptr, 2 );
            if ( iRet < 0 ) {
                Marshal.FreeCoTaskMem( ptr );
                isBusy.str = "YES";
                return 0;
            }
            s1.str = Marshal.PtrToStringAnsi( ptr );
            if ( s1.str.CompareTo( "Y" ) == 0 ) {
                Marshal.FreeCoTaskMem( ptr );
                isBusy.str = "YES";
                return 0;
            }

            strs1 = fName.str.Split( new Char[] { ';' } );
            strs2 = sName.str.Split( new Char[] { ';' } );
            files = "";
            sites = "";
            iFolder = 0;
            // The last piece after splitting is skipped, so each list is expected to end with ';'.
            // Example: "a;b;" splits into "a", "b", "" and queues two entries. sName needs at
            // least as many pieces as fName.
            for ( i = 0; i < strs1.Length - 1; i++ ) {
                // A chunk grows while both the file text and the site text stay under 50
                // characters with the next entry and its ';'. Example: 20-character entries give
                // 21, then 42; a third would reach 63, so two entries are flushed as File1/Site1
                // and the third starts a new chunk.
                if ( files.Length + strs1[i].Length + 1 < 50 && sites.Length + strs2[i].Length + 1 < 50 ) {
                    files += strs1[i];
                    files += ";";
                    sites += strs2[i];
                    sites += ";";
                } else {
                    iFolder++;
                    // Numbered chunks start at 1, since iFolder is incremented before it is
                    // appended to the path.
                    iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Demand/File" + iFolder, files );
                    iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Demand/Site" + iFolder, sites );
                    files = strs1[i];
                    sites = strs2[i];
                    files += ";";
                    sites += ";";
                }
            }
            // When nothing was flushed, everything fits in the unnumbered File and Site values and
            // Folder is stored as "0".
            if ( iFolder == 0 ) {
                iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Demand/File", files );
                iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Demand/Site", sites );
            } else {
                // The leftover entries become the last numbered chunk, so Folder holds the total
                // count of numbered chunks; in the 20-character example that is "2".
                iFolder++;
                iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Demand/File" + iFolder, files );
                iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Demand/Site" + iFolder, sites );
            }

            iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Demand/Folder", iFolder + "" );
            iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Demand/Log", logOption );
            // Start is written after the chunk, Folder and Log values, so those are already in
            // place when it turns "Y".
            iRet = XRegSetValue( LOCAL_MACHINE, "/NetProtect/Agents/SharePoint/Demand/Start", "Y" );

            isBusy.str = "NO";
            Marshal.FreeCoTaskMem( ptr );
            // The return value is the split count including the empty trailing piece, so "a;b;"
            // returns 3, not 2.
            iRet = strs1.Length;
            return iRet;
        }
    }
}

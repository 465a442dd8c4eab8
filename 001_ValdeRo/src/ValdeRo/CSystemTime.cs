/*
 * Turns a date string, parsed with the invariant culture, into eight 16-bit fields kept in
 * declaration order by the sequential layout, so the object can be marshalled with its fields in
 * that order.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace ValdeRo {
    [ StructLayout( LayoutKind.Sequential ) ]
    public class CSystemTime {
        public ushort wYear;
        public ushort wMonth;
        public ushort wDayOfWeek;
        public ushort wDay;
        public ushort wHour;
        public ushort wMinute;
        public ushort wSecond;
        public ushort wMilliseconds;

        public CSystemTime( string date ) {
            // Throws FormatException on a non-date; a date with no time gives midnight, so hour
            // through milliseconds are 0.
            DateTime dt = DateTime.Parse( date, CultureInfo.InvariantCulture );
            wYear = ( ushort ) dt.Year;
            wMonth = ( ushort ) dt.Month;
            // DayOfWeek casts to 0 for Sunday up to 6 for Saturday.
            wDayOfWeek = ( ushort ) dt.DayOfWeek;
            wDay = ( ushort ) dt.Day;
            wHour = ( ushort ) dt.Hour;
            wMinute = ( ushort ) dt.Minute;
            wSecond = ( ushort ) dt.Second;
            wMilliseconds = ( ushort ) dt.Millisecond;
        }
    }
}

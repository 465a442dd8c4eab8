using System;
using System.Web.UI;
using Microsoft;
using ValdeRo;

// What the admin page that shows an on-demand scan's progress does with the two libraries.
class Program {
    static void Main() {
        CValdeRo valdeRo = new CValdeRo();
        StringP busy = new StringP(), progress = new StringP(), file = new StringP();

        // RegInit runs before any read, and RegUninit runs at the end. The tests show these set
        // the Init counter to "1" and then "0".
        valdeRo.RegInit();
        valdeRo.GetBusyValue( ref busy );
        valdeRo.GetProgressValue( ref progress );
        valdeRo.GetCurrentFile( ref file );

        ProgressBar bar = new ProgressBar();
        // A null string converts to 0, and non-numeric text throws FormatException. The bar clamps
        // any value outside 0–100.
        bar.PercentageOfProgress = Convert.ToInt32( progress.str );
        Console.WriteLine( "Busy: " + busy.str + ", scanning " + file.str );
        bar.RenderControl( new HtmlTextWriter( Console.Out ) );
        Console.WriteLine();

        valdeRo.RegUninit();
    }
}

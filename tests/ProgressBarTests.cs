/*
 * Renders ProgressBar controls to strings through Render and checks the HTML. The tests expect a
 * 400px table of forty cells whose colours follow the percentage, and a percentage held between 0
 * and 100. Cells are found by a regex on their inline background-color.
 */
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.UI;
using Microsoft;
using Xunit;

public class ProgressBarTests {
    static string Render( ProgressBar bar ) {
        StringWriter sw = new StringWriter();
        bar.RenderControl( new HtmlTextWriter( sw ) );
        return sw.ToString();
    }

    [ Fact ]
    public void RendersFortyCellsInForeAndBackColor() {
        ProgressBar bar = new ProgressBar();
        bar.PercentageOfProgress = 50;
        string html = Render( bar );
        Assert.Contains( "width:400px", html );
        // Group 1 captures the colour name up to the next semicolon; at 50%, cells 0–19 should be
        // Blue and cells 20–39 LightGrey.
        MatchCollection cells = Regex.Matches( html, "<td style=\"[^\"]*background-color:([^;]+);" );
        Assert.Equal( 40, cells.Count );
        for ( int i = 0; i < 40; i++ )
            Assert.Equal( i < 20 ? "Blue" : "LightGrey", cells[ i ].Groups[ 1 ].Value );
    }

    [ Fact ]
    public void PercentageIsHeldBetweenZeroAndHundred() {
        ProgressBar bar = new ProgressBar();
        bar.ForeColor = Color.Red;
        bar.PercentageOfProgress = 150;
        Assert.Equal( 100, bar.PercentageOfProgress );
        // At the clamped 100%, all forty cells take the fore colour.
        Assert.Equal( 40, Regex.Matches( Render( bar ), "background-color:Red" ).Count );
        bar.PercentageOfProgress = -5;
        Assert.Equal( 0, bar.PercentageOfProgress );
        Assert.DoesNotContain( "background-color:Red", Render( bar ) );
    }
}

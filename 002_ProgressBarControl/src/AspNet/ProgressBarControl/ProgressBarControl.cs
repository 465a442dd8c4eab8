/*
 * Draws a horizontal progress bar as a 40-cell HTML table, filling cells from the left with
 * ForeColor and leaving the rest in BackColor. Setting PercentageOfProgress stores the filled-cell
 * count that Render reads.
 */
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft
{
	public partial class ProgressBar : WebControl
    {    
        public ProgressBar() 
        {
            progress = 0;
            filledCells = 0;
            BackColor = Color.LightGray;
            ForeColor = Color.Blue;
        }

        public override Color BackColor
        {
            get
            {
                return base.BackColor;
            }
            set
            {
                base.BackColor = value;
            }
        }

        public override Color ForeColor
        {
            get
            {
                return base.ForeColor;
            }
            set
            {
                base.ForeColor = value;
            }
        }

        public int PercentageOfProgress
        {
            get
            {
                return progress;
            }
            set
            {
                // Out-of-range input is clamped rather than rejected, so 150 shows as 100 and -5
                // as 0.
                if ( value > 100 )
                {
                    progress = 100;
                }
                else if ( value < 0 )
                {
                    progress = 0;
                }
                else
                {
                    progress = value;
                }
                
                if (progress != 0)
                {
                    // Integer division rounds down to whole cells: 37 gives 37 * 40 / 100 = 1480 /
                    // 100 = 14 cells, and only 100 fills all 40.
                    filledCells = progress * 40 / 100;
                }
                else
                {
                    filledCells = 0;
                }
            }
        }

        protected override void Render(HtmlTextWriter output)
        {
            Table bar = new Table();
            TableRow progressRow = new TableRow();

            bar.CellPadding = 0;
            bar.CellSpacing = 0;
            bar.BorderWidth = 0;
            bar.Width = 400;
            bar.Rows.Add(progressRow);
            
            // The 40 here must match the 40 in PercentageOfProgress; 40 cells of width 10 make up
            // the table width of 400.
            for (int i = 0; i < 40; i++)
            {               
                TableCell cell = new TableCell();
                cell.Width = 10;
                cell.Height = 16;

                // Cells with index below filledCells take ForeColor, so the bar fills from the
                // left.
                if ( i < filledCells)
                {
                    cell.BackColor = ForeColor;
                }
                else 
                {
                    cell.BackColor = BackColor;
                }

                progressRow.Cells.Add(cell);
            }    
            this.Controls.Add(bar);
            bar.RenderControl(output);
        }
    }
}

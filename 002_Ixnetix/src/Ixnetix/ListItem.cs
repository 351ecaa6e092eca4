/*
 * Holds the text, drawing image, marketplace mode and opacity for one list entry.
 */
using System.Windows.Media;

namespace Ixnetix
{
    public class ListItem
    {
        public string Text { get; set; }
        public DrawingImage Image { get; set; }
        public MARKETPLACE_MODE mode { get; set; }
        public double Opacity { get; set; }
    }
}

/*
 * Records one element's left edge, width and raw text as plain settable properties.
 */
namespace Ixnetix.Tools
{
    public class Element
    {
        public double Left { get; set; }
        public double Width { get; set; }
        public string Raw { get; set; }
    }
}

/*
 * Data holder for a file name, a time in milliseconds and a result text.
 */
namespace Ixnetix
{
    public class File
    {
        public string FileName { get; set; }
        public int TimeInMilliseconds { get; set; }
        public string ResultText { get; set; }
    }
}

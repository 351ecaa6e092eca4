using System.Windows.Controls;

namespace PageMarketplace
{
    /// <summary>
    /// Help on working with the Wildberries NPOS screen, shown in the main window's frame_marketplacePage.
    /// </summary>
    public partial class PageWBNPOS : Page
    {
        public PageWBNPOS()
        {
            InitializeComponent();
        }
    }
}

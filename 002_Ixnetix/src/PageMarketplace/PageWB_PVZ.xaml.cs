using System.Windows.Controls;

namespace PageMarketplace
{
    /// <summary>
    /// Help on working with the WB PVZ screen, shown in the main window's frame_marketplacePage.
    /// </summary>
    public partial class PageWB_PVZ : Page
    {
        public PageWB_PVZ()
        {
            InitializeComponent();
        }
    }
}

using System.Windows.Controls;

namespace PageMarketplace
{
    /// <summary>
    /// Help on working with the OZON screen, shown in the main window's frame_marketplacePage.
    /// </summary>
    public partial class PageOZON : Page
    {
        public PageOZON()
        {
            InitializeComponent();
        }
    }
}

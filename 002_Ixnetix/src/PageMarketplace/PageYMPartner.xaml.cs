using System.Windows.Controls;

namespace PageMarketplace
{
    /// <summary>
    /// Help on working with the Яндекс Маркет для партнёров screen, shown in the main window's frame_marketplacePage.
    /// </summary>
    public partial class PageYMPartner : Page
    {
        public PageYMPartner()
        {
            InitializeComponent();
        }
    }
}

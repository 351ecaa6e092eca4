using System.Windows.Controls;

namespace PageMarketplace
{
    /// <summary>
    /// Help on working with the Яндекс Маркет screen, shown in the main window's frame_marketplacePage.
    /// </summary>
    public partial class PageYM : Page
    {
        public PageYM()
        {
            InitializeComponent();
        }
    }
}

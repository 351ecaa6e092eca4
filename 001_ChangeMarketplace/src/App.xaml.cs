using System.Windows;

namespace ChangeMarketplace
{
    public partial class App : Application
    {
    }
}

using System.Windows;

namespace Ixnetix
{
    public partial class App : Application
    {
    }
}

using System;
using System.Windows;

namespace Ixnetix
{
    public partial class App : Application
    {
        /// <summary>
        /// Started with --unitTest, the program opens the OCR regression window instead of the main
        /// window.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            if (ToolsCommon.ParserArgs.getArgsDictionaryOld().ContainsKey("--unitTest"))
            {
                StartupUri = new Uri("/Ixnetix/UnitTest.xaml", UriKind.Relative);
            }
            base.OnStartup(e);
        }
    }
}

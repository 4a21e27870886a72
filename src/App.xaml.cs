/*
 * Partners with the XAML markup, whose StartupUri opens MainWindow.xaml at launch.
 */
using System.Windows;

namespace ObviLix
{
    public partial class App : Application
    {
        public App()
        {
        }
    }
}

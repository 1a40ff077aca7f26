using System.Windows;

namespace OTest
{
    using Origa2;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}

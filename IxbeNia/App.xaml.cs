using System.Windows;

namespace IxbeNia
{
    public partial class App : Application
    {
    }
}

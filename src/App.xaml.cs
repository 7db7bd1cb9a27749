using System.Windows;

namespace Futonizer
{
    public partial class App : Application
    {
    }
}

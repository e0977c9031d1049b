using System.Windows;

namespace MolMotion
{
    public partial class App : Application
    {
    }
}

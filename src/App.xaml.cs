using System.Windows;

namespace pelteVo
{
    public partial class App : Application
    {
    }
}

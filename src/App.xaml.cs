using System.Windows;

namespace LGSimpleEditorUtils
{
    public partial class App : Application
    {
    }
}

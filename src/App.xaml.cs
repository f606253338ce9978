using System.Windows;

namespace ZalroDor;

public partial class App : Application
{
}

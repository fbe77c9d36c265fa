using System.Windows;

namespace CalmeLio;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}

using System.Windows;

namespace EVDELOR;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}

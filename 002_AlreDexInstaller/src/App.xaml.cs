using System.Windows;

namespace AlreDex.Installer;

/// <summary>
/// Application entry point of the setup wizard.
/// </summary>
public partial class App : Application
{
}

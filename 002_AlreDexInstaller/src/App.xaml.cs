using System.Windows;

namespace AlreDex.Installer;

/// <summary>
/// Kurulum sihirbazı uygulama giriş noktası.
/// </summary>
public partial class App : Application
{
}

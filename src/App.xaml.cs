using System.IO;
using System.Windows;
using CynoVo.Data;
using CynoVo.Services;
using CynoVo.Services.Security;
using CynoVo.ViewModels;

namespace CynoVo;

/// <summary>
/// The program's start: opens the live profile's database where <see cref="AppPaths"/> says
/// (creating it on first run), applies the theme and shows the main window.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// True until the start has opened the database: a window made without it (by the XAML
    /// designer, say) only shows its styles and skips everything that needs the books.
    /// </summary>
    public static bool StylesOnly { get; private set; } = true;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Directory.CreateDirectory(AppPaths.Root);
        var db = new Db(AppPaths.Database);
        db.Init();
        ConnectionCenter.Attach(db);
        ThemeService.BrandRefreshOnce(db);
        ThemeService.Apply(db);
        StylesOnly = false;

        MainWindow = new MainWindow { DataContext = new MainViewModel(db) };
        MainWindow.Show();
    }
}

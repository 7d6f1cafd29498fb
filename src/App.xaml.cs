using System.Windows;

namespace CynoVo;

/// <summary>The program's start.</summary>
public partial class App : Application
{
}

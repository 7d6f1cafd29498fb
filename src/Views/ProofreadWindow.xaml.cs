using System.Windows;
using CynoVo.Data;
using CynoVo.ViewModels;

namespace CynoVo.Views;

/// <summary>The proofreader: proposed pairs to decide, and each document's figures to check against its page.</summary>
public partial class ProofreadWindow : Window
{
    public ProofreadWindow(Db db)
    {
        InitializeComponent();
        DataContext = new PairingViewModel(db);
    }
}

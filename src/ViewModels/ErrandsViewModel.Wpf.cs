namespace CynoVo.ViewModels;

// The WPF half of ErrandsViewModel (ErrandsViewModel.cs), kept apart so the rest builds without WPF.
public partial class ErrandsViewModel
{
    partial void OnUiThread(Action render) => App.Current?.Dispatcher.Invoke(render);
}

using System.Windows.Media;
using CynoVo.Services.Supabase;

namespace CynoVo.ViewModels;

// The WPF half of AccountViewModel (AccountViewModel.cs), kept apart so the rest builds without WPF.
public partial class AccountViewModel
{
    /// <summary>The new authenticator's QR code, shown beside its secret; null when there is none to draw.</summary>
    public ImageSource? EnrolQrImage => TotpQr.ToImage(EnrolQr);

    partial void OnEnrolQrChanged(string value) => OnPropertyChanged(nameof(EnrolQrImage));
}

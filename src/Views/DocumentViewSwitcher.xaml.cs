/*
 * Exposes bindable view options, a group name and a label flag as dependency properties whose
 * wrappers only call GetValue or SetValue. GroupName defaults to "DocView", the same default that
 * DocumentBrowser uses, so both controls get the same value unless one sets it. ShowLabel defaults
 * to true.
 */
using System.Windows;
using System.Windows.Controls;
using CynoVo.ViewModels;

namespace CynoVo.Views;

public partial class DocumentViewSwitcher : UserControl
{
    /// <summary>
    /// Has no default, so Options is null until it is bound or set.
    /// </summary>
    public static readonly DependencyProperty OptionsProperty =
        DependencyProperty.Register(nameof(Options), typeof(DocumentViewOptions), typeof(DocumentViewSwitcher));

    public static readonly DependencyProperty GroupNameProperty =
        DependencyProperty.Register(nameof(GroupName), typeof(string), typeof(DocumentViewSwitcher), new PropertyMetadata("DocView"));

    public static readonly DependencyProperty ShowLabelProperty =
        DependencyProperty.Register(nameof(ShowLabel), typeof(bool), typeof(DocumentViewSwitcher), new PropertyMetadata(true));

    public DocumentViewSwitcher() => InitializeComponent();

    public DocumentViewOptions Options
    {
        get => (DocumentViewOptions)GetValue(OptionsProperty);
        set => SetValue(OptionsProperty, value);
    }

    public string GroupName
    {
        get => (string)GetValue(GroupNameProperty);
        set => SetValue(GroupNameProperty, value);
    }

    public bool ShowLabel
    {
        get => (bool)GetValue(ShowLabelProperty);
        set => SetValue(ShowLabelProperty, value);
    }
}

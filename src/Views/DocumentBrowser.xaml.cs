/*
 * Defines a bindable control whose dependency properties carry items, view options, a group name
 * and two display flags. Each property wrapper only calls GetValue or SetValue. Bindings and
 * styles set the dependency property directly, so any logic added to a setter would be skipped.
 * Defaults are GroupName "DocView", SuppressRows false and ShowSwitcher true, while Items and
 * Options stay null until they are set.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using CynoVo.ViewModels;

namespace CynoVo.Views;

public partial class DocumentBrowser : UserControl
{
    /// <summary>
    /// Typed as non-generic IEnumerable so that any collection can be bound.
    /// </summary>
    public static readonly DependencyProperty ItemsProperty =
        DependencyProperty.Register(nameof(Items), typeof(IEnumerable), typeof(DocumentBrowser));

    public static readonly DependencyProperty OptionsProperty =
        DependencyProperty.Register(nameof(Options), typeof(DocumentViewOptions), typeof(DocumentBrowser));

    /// <summary>
    /// The default "DocView" matches the GroupName default on DocumentViewSwitcher.
    /// </summary>
    public static readonly DependencyProperty GroupNameProperty =
        DependencyProperty.Register(nameof(GroupName), typeof(string), typeof(DocumentBrowser), new PropertyMetadata("DocView"));

    public static readonly DependencyProperty SuppressRowsProperty =
        DependencyProperty.Register(nameof(SuppressRows), typeof(bool), typeof(DocumentBrowser), new PropertyMetadata(false));

    /// <summary>
    /// Defaults to true, so the switcher is shown unless this is turned off.
    /// </summary>
    public static readonly DependencyProperty ShowSwitcherProperty =
        DependencyProperty.Register(nameof(ShowSwitcher), typeof(bool), typeof(DocumentBrowser), new PropertyMetadata(true));

    public DocumentBrowser() => InitializeComponent();

    public IEnumerable Items
    {
        get => (IEnumerable)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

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

    public bool SuppressRows
    {
        get => (bool)GetValue(SuppressRowsProperty);
        set => SetValue(SuppressRowsProperty, value);
    }

    public bool ShowSwitcher
    {
        get => (bool)GetValue(ShowSwitcherProperty);
        set => SetValue(ShowSwitcherProperty, value);
    }
}

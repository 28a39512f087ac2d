using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OpenIPTV.Core.Services;
using OpenIPTV.ViewModels;

namespace OpenIPTV.App;

/// <summary>
/// The main window. Everything is bound to <see cref="MainViewModel"/>; the code here covers only what
/// bindings cannot: the video surface handle, column-header sorting, double-click to play and fullscreen.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private (WindowState State, WindowStyle Style, GridLength Filters, GridLength List, GridLength Side) _windowed;

    public MainWindow(MainViewModel vm, VlcPlayer player)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // The panel's handle exists once the host has placed it in the window.
        Loaded += (_, _) => player.AttachVideo(VideoPanel.Handle);
        VideoPanel.DoubleClick += (_, _) => vm.ToggleFullscreenCommand.Execute(null);
        vm.PropertyChanged += OnViewModelChanged;
    }

    /// <summary>The view model sorts the whole result set, not only the page the grid holds.</summary>
    private void OnGridSorting(object sender, DataGridSortingEventArgs e)
    {
        e.Handled = true;
        _vm.SortByColumn(e.Column.SortMemberPath);
    }

    private void OnGridDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject source
            && ItemsControl.ContainerFromElement(ChannelGrid, source) is DataGridRow { Item: ChannelRow row })
            _vm.PlayRow(row);
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.IsFullscreen)) ApplyFullscreen(_vm.IsFullscreen);
    }

    /// <summary>Fullscreen leaves the video alone on a borderless, maximised window.</summary>
    private void ApplyFullscreen(bool on)
    {
        var chrome = on ? Visibility.Collapsed : Visibility.Visible;
        foreach (var part in new UIElement[] { BottomBar, FilterPane, ListPane, DetailPane, PlayerControls, PlayerHeader })
            part.Visibility = chrome;
        if (Tabs.Template.FindName("HeaderPanel", Tabs) is UIElement tabHeaders) tabHeaders.Visibility = chrome;
        if (on)
        {
            _windowed = (WindowState, WindowStyle, FilterColumn.Width, ListColumn.Width, SideColumn.Width);
            FilterColumn.Width = ListColumn.Width = new GridLength(0);
            SideColumn.Width = new GridLength(1, GridUnitType.Star);
            WindowStyle = WindowStyle.None;
            // Maximising again after the style change makes the borderless window cover the taskbar.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
        else
        {
            (FilterColumn.Width, ListColumn.Width, SideColumn.Width) = (_windowed.Filters, _windowed.List, _windowed.Side);
            WindowStyle = _windowed.Style;
            WindowState = _windowed.State;
        }
    }
}

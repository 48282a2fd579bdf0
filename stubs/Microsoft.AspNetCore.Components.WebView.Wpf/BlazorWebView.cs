// Plain stand-in for the WPF BlazorWebView host (Microsoft.AspNetCore.Components.WebView.Wpf),
// which the package registry does not serve. It holds only what MainWindow.xaml and
// ServiceConfiguration use, so the program compiles; it hosts no browser and renders nothing.
using System.Windows.Controls;

namespace Microsoft.AspNetCore.Components.WebView.Wpf;

/// <summary>A WPF control that would show the root components of <see cref="HostPage"/>; here it stays empty.</summary>
public class BlazorWebView : Control
{
    public string? HostPage { get; set; }

    public IServiceProvider? Services { get; set; }

    public List<RootComponent> RootComponents { get; } = new();
}

/// <summary>A component to place into the host page at the element that <see cref="Selector"/> matches.</summary>
public class RootComponent
{
    public string? Selector { get; set; }

    public Type? ComponentType { get; set; }
}

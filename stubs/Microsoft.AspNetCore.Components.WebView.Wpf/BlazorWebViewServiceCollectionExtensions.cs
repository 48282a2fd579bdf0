// Plain stand-in: the service registrations of the WPF BlazorWebView host (see BlazorWebView.cs).
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.AspNetCore.Components.WebView.Wpf;

public static class BlazorWebViewServiceCollectionExtensions
{
    /// <summary>Registers the Blazor WebView services that a WPF host renders components with.</summary>
    public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services)
    {
        services.AddBlazorWebView();
        return services;
    }

    /// <summary>The stand-in has no browser whose developer tools could be opened, so this adds nothing.</summary>
    public static IServiceCollection AddBlazorWebViewDeveloperTools(this IServiceCollection services) => services;
}

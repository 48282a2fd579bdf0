/*
 * Opens a test host seeded with sample data, signs in the admin and wires a bUnit context to the
 * host's services. Tests can then render pages over the real services and read the current URL.
 * Disposing the shop disposes the context before the host it draws services from.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace RalteRel.Tests.Pages;

/// <summary>Pages rendered over the sample database, signed in as the seeded admin.</summary>
internal sealed class SampleShop : IAsyncDisposable
{
    readonly BunitContext _ctx = new();

    public required TestHost Host { get; init; }

    public static async Task<SampleShop> OpenAsync(IDictionary<string, string?>? settings = null)
    {
        var host = await TestHost.CreateAsync(seedSamples: true, settings);
        await host.SignInAsAdminAsync();
        var shop = new SampleShop { Host = host };
        shop._ctx.Services.AddFallbackServiceProvider(host.Services);
        // Loose JS interop lets pages call JS without each call being set up.
        shop._ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        return shop;
    }

    public IRenderedComponent<T> Render<T>(Action<ComponentParameterCollectionBuilder<T>>? parameters = null) where T : IComponent =>
        _ctx.Render(parameters);

    public string Uri => _ctx.Services.GetRequiredService<NavigationManager>().Uri;

    public async ValueTask DisposeAsync()
    {
        await _ctx.DisposeAsync();
        await Host.DisposeAsync();
    }
}

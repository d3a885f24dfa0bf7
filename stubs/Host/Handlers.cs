// Part of the headless host: handlers with no platform view, enough for MAUI to navigate.
using Microsoft.Maui.Handlers;

namespace SolreTor.Host;

sealed class WindowHandler() : ElementHandler<IWindow, object>(ElementMapper)
{
    protected override object CreatePlatformElement() => new();
}

sealed class PageHandler() : ViewHandler<IView, object>(ViewMapper)
{
    protected override object CreatePlatformView() => new();
}

/// <summary>Completes each navigation request at once, giving the new pages handlers.</summary>
sealed class NavigationHandler : ViewHandler<IStackNavigationView, object>
{
    static readonly CommandMapper<IStackNavigationView, NavigationHandler> Commands = new(ViewCommandMapper)
    {
        [nameof(IStackNavigation.RequestNavigation)] = (handler, view, args) =>
        {
            var request = (NavigationRequest)args;
            foreach (var page in request.NavigationStack)
                HeadlessHost.Attach((Element)page, handler.MauiContext);
            view.NavigationFinished(request.NavigationStack);
        },
    };

    public NavigationHandler() : base(ViewMapper, Commands) { }

    protected override object CreatePlatformView() => new();
}

/// <summary>Named font sizes ("Large", "Medium", ...) as a phone gives them.</summary>
sealed class FontNamedSizes : Microsoft.Maui.Controls.Internals.IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10,
        NamedSize.Small => 14,
        NamedSize.Medium => 17,
        NamedSize.Large => 22,
        NamedSize.Title => 24,
        NamedSize.Caption => 12,
        NamedSize.Header => 96,
        _ => 14,
    };
}

/// <summary>Gives the Application the host's MauiContext: MAUI finds its animation manager through it for a view not yet on a shown page.</summary>
sealed class AppHandler() : ElementHandler<IApplication, object>(ElementMapper)
{
    protected override object CreatePlatformElement() => new();
}

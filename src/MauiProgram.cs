/*
 * Builds the MAUI app around App with console logging and hands the built service provider to
 * ServiceHelper.
 */
using Microsoft.Extensions.Logging;

namespace SolreTor;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        builder.Logging.AddConsole();
        var app = builder.Build();
        ServiceHelper.Services = app.Services;
        return app;
    }
}

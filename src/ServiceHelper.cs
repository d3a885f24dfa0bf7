namespace SolreTor;

/// <summary>Hands the app's services (the loggers) to classes that are created with new.</summary>
public static class ServiceHelper
{
    public static IServiceProvider Services { get; set; }

    public static T GetService<T>() => Services.GetService<T>();
}

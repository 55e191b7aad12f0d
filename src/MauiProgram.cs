/*
 * The app's start class: builds the MAUI app around App. The host calls CreateMauiApp.
 */
namespace ConfiguratorMR2;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        return builder.Build();
    }
}

/*
 * Starts the Uno Platform host with the App, rendering through X11.
 */
using Uno.UI.Hosting;

namespace DorriLio.App;

public static class Program
{
    [STAThread]
    public static void Main() =>
        UnoPlatformHostBuilder.Create().App(() => new App()).UseX11().Build().Run();
}

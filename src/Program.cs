using System;
using Avalonia;

namespace NordaFen
{
    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                // Software rendering on X11 leaves the GL stack to libvlc's video output inside the
                // VideoView; with both on GL the window stopped updating once a video played.
                .With(new X11PlatformOptions { RenderingMode = new[] { X11RenderingMode.Software } })
                .LogToTrace();
    }
}

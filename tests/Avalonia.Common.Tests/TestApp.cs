using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Avalonia.Common.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Avalonia.Common.Tests
{
    // The headless Avalonia app that the library's message boxes need; every window that opens is
    // recorded by its title and closed, as a user would close the box.
    public class TestApp : Application
    {
        public static readonly List<string> OpenedTitles = new();

        public static AppBuilder BuildAvaloniaApp()
        {
            Window.WindowOpenedEvent.AddClassHandler<Window>((window, e) =>
            {
                OpenedTitles.Add(window.Title);
                Dispatcher.UIThread.Post(window.Close);
            });
            return AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
        }
    }
}

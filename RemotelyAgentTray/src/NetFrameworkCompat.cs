// The files were written for a newer .NET; these extension members give net48 (and Mono) exactly
// the members they call that it lacks.
using System.Runtime.CompilerServices;

namespace System.Windows.Forms
{
    public enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled
    }
}

namespace Remotely.Agent.Tray
{
    internal static class NetFrameworkCompat
    {
        private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

        extension(Application)
        {
            /// <summary>net48 takes its DPI mode from the manifest; nothing to set here.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        extension(OperatingSystem)
        {
            public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        extension(float)
        {
            public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        }

        extension(TextBox textBox)
        {
            /// <summary>Mono's TextBox has no placeholder: the value is kept and nothing is shown.</summary>
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(textBox, out var text) ? text : string.Empty;
                set
                {
                    Placeholders.Remove(textBox);
                    Placeholders.Add(textBox, value);
                }
            }
        }

        extension(string text)
        {
            public string[] Split(char separator, StringSplitOptions options) => text.Split(new[] { separator }, options);

            public string[] Split(char separator, int count) => text.Split(new[] { separator }, count);
        }

        extension(StreamReader reader)
        {
            /// <summary>The token ends the wait; the read itself cannot be stopped on net48.</summary>
            public async Task<string?> ReadLineAsync(CancellationToken cancellationToken)
            {
                var read = reader.ReadLineAsync();
                var cancelled = Task.Delay(Timeout.Infinite, cancellationToken);
                if (await Task.WhenAny(read, cancelled) == cancelled)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
                return await read;
            }
        }
    }
}

using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using ServerPrintTools;
using Xunit;

namespace MyCellPro.Tests
{
    /// <summary>
    /// The start: App opens its window through a pack URI, and WPF stops with "Cannot locate
    /// resource" before any window opens when that URI names no page compiled into the exe.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void StartPagesAreCompiledIntoTheExe()
        {
            string appFolder = Path.Combine(AppContext.BaseDirectory, "../../../../../002_Ixnetix/src/Ixnetix/");
            string[] uris =
            {
                Regex.Match(File.ReadAllText(appFolder + "App.xaml"), "StartupUri=\"([^\"]+)\"").Groups[1].Value,
                Regex.Match(File.ReadAllText(appFolder + "App.xaml.cs"), "new Uri\\(\"([^\"]+)\"").Groups[1].Value
            };

            var pages = new ResourceReader(typeof(MessagePacket).Assembly.GetManifestResourceStream("MyCellPro.g.resources"))
                .Cast<DictionaryEntry>().Select(entry => (string)entry.Key).ToList();

            foreach (string uri in uris)
            {
                // An App.xaml without content gets no BAML, so a relative URI resolves from the root.
                Assert.Contains(Path.ChangeExtension(uri.TrimStart('/').ToLowerInvariant(), ".baml"), pages);
            }
        }
    }
}

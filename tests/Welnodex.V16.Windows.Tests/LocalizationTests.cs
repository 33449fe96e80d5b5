using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Xunit;

namespace Welnodex.V16.Windows.Tests
{
    /// <summary>
    /// The texts of Localization.dll, registered with ResourceManagerService as App.cs does it.
    /// </summary>
    public class LocalizationTests
    {
        /// <summary>
        /// Calls whose string literal arguments are resource keys: the lookups of the views, the
        /// message boxes and the Messenger, and the progress and status keys the connection layer
        /// raises for the shell and the firmware update views.
        /// </summary>
        private static readonly Regex KeyCall = new Regex(
            @"(GetLocalizedString|CustomMessageBox\.\w+|Messenger\.Publish|this\.SetTitle|PrintHelper\.PrintPageHeader|" +
            @"StartProgress\?\.Invoke|StopProgress\?\.Invoke|new ConnectionStatusEventArgs|new TransmissionEventArgs|" +
            @"new ConnectionResult|PacketReceiptConfirmed\?\.Invoke|PaketReceiptComfirmation)\s*" +
            @"\((?<args>(?>""(?:[^""\\]|\\.)*""|[^()""]+|\((?<d>)|\)(?<-d>))*(?(d)(?!)))\)");

        private static readonly Regex Literal = new Regex(@"(?<![@\w])\$?""(?<text>(?:[^""\\{]|\\.)*)""");

        /// <summary>
        /// Literals in those calls that are no keys: the resource name and a separator.
        /// </summary>
        private static readonly string[] NoKeys = { "MainResource", "-" };

        public LocalizationTests()
        {
            Assembly assembly = Assembly.LoadFile(Path.Combine(AppContext.BaseDirectory, "Localization.dll"));
            ResourceManagerService.RegisterManager("MainResource", new ResourceManager("Welnodex.V16.Core.Localization.Resource", assembly), true);
        }

        [Fact]
        public void EveryKeyTheCodeLooksUpHasAText()
        {
            string[] keys = Directory.GetDirectories(RepositoryRoot(), "Welnodex.V16.*")
                .SelectMany(x => Directory.GetFiles(x, "*.cs", SearchOption.AllDirectories))
                .Where(x => !x.EndsWith("New.cs"))
                .Select(x => Regex.Replace(File.ReadAllText(x), @"//[^\n]*", ""))
                .SelectMany(x => KeyCall.Matches(x))
                .SelectMany(x => Literal.Matches(x.Groups["args"].Value))
                .Select(x => x.Groups["text"].Value)
                .Except(NoKeys)
                .Distinct()
                .ToArray();

            Assert.Contains("firmwareUpdateAvailable", keys);
            Assert.DoesNotContain(keys, x => ResourceManagerService.GetLocalizedString("MainResource", x) == $"[{x}]");
            Assert.Equal("Transfer completed.", ResourceManagerService.GetLocalizedString("transferCompleted"));
        }

        private static string RepositoryRoot([CallerFilePath] string testFile = "")
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(testFile), "..", ".."));
        }
    }
}

using Intel.CFC.Plugin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolviNor.Tests {
    // Each test is a hub: a new plug-in in a working folder of its own that records all the plug-in raises.
    public class TeldeToWhiteboardTests : IDisposable {
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        readonly TeldeToWhiteboard plugin = new TeldeToWhiteboard();
        readonly List<string> raised = new List<string>();

        public TeldeToWhiteboardTests() {
            Directory.SetCurrentDirectory(folder);
            plugin.MessageLogged += (message, ex) => raised.Add("log: " + message);
            plugin.HubToastShown += (text, image, seconds) => raised.Add("toast: " + text);
            plugin.UIUpdated += () => raised.Add("UI updated");
            plugin.HubBackgroundTransparent += transparent => raised.Add("transparent: " + transparent);
            plugin.AllPresentersStopped += () => raised.Add("stop all presenters");
        }

        public void Dispose() {
            Directory.Delete(folder, true);
        }

        void Load() {
            plugin.Load();
        }

        [Fact]
        public void LoadBuildsTheButtonsAndLogsAMissingSettingsFileAndUnLoadLogs() {
            Load();
            var group = plugin.GetUI(new UserEventArgs()).Groups.Single();
            plugin.UnLoad();

            Assert.Equal("SolviNor", plugin.GetPluginInfo().Name);
            Assert.Equal("TeldeTo Whiteboard", group.GroupName);
            Assert.Equal(new[] { "Open", "Email", "Close" }, group.UIElements.Select(e => e.Label));
            Assert.All(group.UIElements.Select(e => e.ImageBytes).Concat(new[] { group.ImageBytes }), Assert.NotEmpty);
            Assert.Equal("log: Plugin Loaded", raised[0]);
            Assert.StartsWith("log: TeldetoWhiteboardSettings.xml +  does not exist", raised[1]);
            Assert.Equal("log: Plugin Unloaded", raised[2]);
        }
    }
}

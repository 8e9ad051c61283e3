using Intel.CFC.Plugin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolviNor.Tests {
    // Each test is a hub: a new plug-in in a working folder of its own that records all the plug-in raises.
    // Run through stubs/run, which provides the board and the URL folder.
    public class TeldeToWhiteboardTests : IDisposable {
        const string Open = "00000000-0000-0000-0000-100000000008";
        const string Export = "00000000-0000-0000-0000-100000000009";
        const string Save = "00000000-0000-0000-0000-100000000010";
        const string Close = "00000000-0000-0000-0000-100000000011";
        static readonly string Pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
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
            foreach (var board in Process.GetProcessesByName("FFNotes2")) {
                board.Kill();
            }
            WaitUntil(() => !BoardRunning);
            Directory.Delete(folder, true);
        }

        static bool BoardRunning => Process.GetProcessesByName("FFNotes2").Length > 0;

        static void WaitUntil(Func<bool> condition) {
            for (int i = 0; i < 100 && !condition(); i++) {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        void Load() {
            plugin.Load();
        }

        void Press(string element) => plugin.UIElementEvent(new UIEventArgs { ElementId = new Guid(element) });

        void OpenBoard() {
            Press(Open);
            WaitUntil(() => BoardRunning);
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

        [Fact]
        public void OpenStartsTheBoardOnATransparentHub() {
            Load();
            OpenBoard();

            Assert.Equal(new[] { "transparent: True", "log: Teldeto whiteboard started.", "UI updated" }, raised.Skip(2));
        }

        [Theory]
        [InlineData(Export, "*.png")]
        [InlineData(Save, "*.ffwb")]
        public void ExportAndSaveLeaveANewBoardFileInMyPictures(string element, string pattern) {
            Load();
            OpenBoard();
            var before = Directory.GetFiles(Pictures, pattern);
            Press(element);
            WaitUntil(() => Directory.GetFiles(Pictures, pattern).Except(before).Any());
            var file = Directory.GetFiles(Pictures, pattern).Except(before).Single();
            Thread.Sleep(200);
            var length = new FileInfo(file).Length;
            File.Delete(file);

            Assert.True(Guid.TryParse(Path.GetFileNameWithoutExtension(file), out _));
            Assert.NotEqual(0, length);
        }

        [Fact]
        public void CloseStopsThePresentersAndTheBoard() {
            Load();
            OpenBoard();
            raised.Clear();
            Press(Close);

            Assert.Equal(new[] { "stop all presenters", "transparent: False", "log: Teldeto whiteboard closed.", "UI updated" }, raised);
            WaitUntil(() => !BoardRunning);
        }

        [Fact]
        public void EveryCommandButOpenToastsNotRunningWithNoBoard() {
            Load();
            foreach (var element in new[] { Export, Save, Close }) {
                Press(element);
            }

            Assert.Equal(3, raised.Count(r => r == "toast: TeldeTo Whiteboard - Not running!"));
            Assert.Equal("TeldeTo Whiteboard - Not running!", plugin.GetHubText());
            Assert.DoesNotContain("stop all presenters", raised);
        }
    }
}

using Intel.CFC.Plugin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolviNor.Tests {
    // Each test is a hub: a new plug-in in a working folder of its own (with or without the settings file) that
    // records all the plug-in raises. Run through stubs/run, which provides the board, the URL folder and the mail.
    public class TeldeToWhiteboardTests : IDisposable {
        const string Open = "00000000-0000-0000-0000-100000000008";
        const string Export = "00000000-0000-0000-0000-100000000009";
        const string Save = "00000000-0000-0000-0000-100000000010";
        const string Close = "00000000-0000-0000-0000-100000000011";
        const string Email = "00000000-0000-0000-0000-100000000012";
        static readonly string Pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        static readonly string Settings = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TeldetoWhiteboardSettings.xml"));
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        readonly TeldeToWhiteboard plugin = new TeldeToWhiteboard();
        readonly List<string> raised = new List<string>();
        string[] picturesBefore;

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

        void Load(string settings = null) {
            if (settings != null) {
                File.WriteAllText("TeldetoWhiteboardSettings.xml", settings);
            }
            plugin.Load();
        }

        // Presses an element as the hub does, which goes on while the plug-in's handler runs.
        void Start(string element) => plugin.UIElementEvent(new UIEventArgs { ElementId = new Guid(element) });

        // Presses an element and waits until every handler the plug-in is running has ended, through xunit's context
        // for async void code, which also hands on what such a handler threw.
        void Press(string element) {
            Start(element);
            Assert.Null(((AsyncTestSyncContext)SynchronizationContext.Current).WaitForCompletionAsync().Result);
        }

        void OpenBoard(params string[] users) {
            Press(Open);
            WaitUntil(() => BoardRunning);
            picturesBefore = Directory.GetFiles(Pictures);
            foreach (var user in users) {
                plugin.UserConnected(new UserEventArgs { TargetUser = new UserInfo { Name = user } });
            }
        }

        // Presses Email, and again while it is under way; returns the one message that arrived in the folder.
        string EmailInto(string messages) {
            var before = Directory.GetFiles(messages);
            Start(Email);
            Press(Email);
            return File.ReadAllText(Directory.GetFiles(messages).Except(before).Single());
        }

        string[] EmailSentTo() {
            raised.Clear();
            Press(Email);
            return raised.Where(r => r.StartsWith("toast: Email sent ")).Select(r => r.Substring(18)).ToArray();
        }

        void AssertBoardFilesDeleted() => Assert.Empty(Directory.GetFiles(Pictures).Except(picturesBefore));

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
            Press(element);
            WaitUntil(() => Directory.GetFiles(Pictures, pattern).Except(picturesBefore).Any(file => new FileInfo(file).Length > 0));
            var written = Directory.GetFiles(Pictures, pattern).Except(picturesBefore).Single();
            File.Delete(written);

            Assert.True(Guid.TryParse(Path.GetFileNameWithoutExtension(written), out _));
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
            foreach (var element in new[] { Export, Save, Close, Email }) {
                Press(element);
            }

            Assert.Equal(4, raised.Count(r => r == "toast: TeldeTo Whiteboard - Not running!"));
            Assert.Equal("TeldeTo Whiteboard - Not running!", plugin.GetHubText());
            Assert.DoesNotContain("stop all presenters", raised);
        }

        [Fact]
        public void EmailBySmtpMailsBothFilesFromUserToTheValidUsersAndDeletesThem() {
            Load(Settings);
            OpenBoard("anna@example.com", "bob@example.com", "Carl Meeting");
            var mail = EmailInto(Path.Combine(Environment.GetEnvironmentVariable("SMTP_MAILDIR"), "new"));

            Assert.Contains("X-MailFrom: whiteboard@localhost", mail);
            Assert.Contains("X-RcptTo: anna@example.com, bob@example.com\n", mail);
            Assert.Matches("application/octet-stream; name=\".+\\.ffwb\"", mail);
            Assert.Matches("image/png; name=\".+\\.png\"", mail);
            Assert.Contains("log: UserInfo.Name ha an incorrect email format", raised);
            AssertBoardFilesDeleted();
        }

        [Theory]
        [InlineData("<Pwd>", "<Pwd>wrong", "toast: Smtp exception : 535 ")]
        [InlineData("<User>whiteboard@localhost", "<User>whiteboard", "toast: Exception : ")]
        public void EmailBySmtpToastsEachFailedSend(string setting, string wrongSetting, string toast) {
            Load(Settings.Replace(setting, wrongSetting));
            OpenBoard("anna@example.com");
            Press(Email);
            Press(Email);

            Assert.Equal(2, raised.Count(r => r.StartsWith(toast)));
            AssertBoardFilesDeleted();
        }

        [Fact]
        public void EmailByMandrillDeliversBothFilesAndToastsEachRecipient() {
            Load();
            OpenBoard("anna@example.com", "bob@example.com");
            var mail = EmailInto(Environment.GetEnvironmentVariable("MANDRILL_OUTBOX"));

            Assert.Contains("To: anna@example.com, bob@example.com\r\n", mail);
            Assert.Contains("Subject: TeldeTo Whiteboard", mail);
            Assert.Matches("application/ffwb; name=\".+\\.ffwb\"", mail);
            Assert.Matches("image/png; name=\".+\\.png\"", mail);
            Assert.Equal(new[] { "toast: TeldeTo Whiteboard - Busy, try later!", "toast: Email sent anna@example.com", "toast: Email sent bob@example.com" },
                raised.Where(r => r.StartsWith("toast:")));
            AssertBoardFilesDeleted();
        }

        [Fact]
        public void RecipientsAreTheConnectedUsersThenThePresentationsUntilItEnds() {
            Load();
            OpenBoard("anna@example.com", "anna@example.com", "bob@example.com", "carl@example.com");
            plugin.UserDisconnected(new UserEventArgs { TargetUser = new UserInfo { Name = "carl@example.com" } });
            Assert.Equal(new[] { "anna@example.com", "bob@example.com" }, EmailSentTo());

            plugin.UserPresentationStart(new UserEventArgs { CurrentUsers = new List<UserInfo> { new UserInfo { Name = "dora@example.com" } } });
            Assert.Equal(new[] { "dora@example.com" }, EmailSentTo());

            plugin.UserPresentationEnd(new UserEventArgs());
            Assert.Empty(EmailSentTo());
        }
    }
}

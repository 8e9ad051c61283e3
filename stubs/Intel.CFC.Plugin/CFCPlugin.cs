// Stand-in for the Intel Unite plug-in SDK (Intel.CFC.Plugin): the hub that loads plug-ins can't be had here.
// Only the members SolviNor and its hub example call; what a plug-in raises reaches the host through the events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Intel.CFC.Plugin {
    public enum UIElementType { Button }

    public class PluginInfo {
        public string Name { get; set; }
        public Guid Id { get; set; }
        public string Description { get; set; }
        public string Copyright { get; set; }
        public string Company { get; set; }
    }

    public class PluginUIElement {
        public PluginUIElement(Guid id, UIElementType type, string label, string description, byte[] imageBytes) {
            Id = id; Type = type; Label = label; ImageBytes = imageBytes;
        }
        public Guid Id { get; }
        public UIElementType Type { get; }
        public string Label { get; }
        public byte[] ImageBytes { get; }
    }

    public class PluginUIElementGroup {
        public string GroupName { get; set; }
        public byte[] ImageBytes { get; set; }
        public List<PluginUIElement> UIElements { get; set; }
    }

    public class PluginUI {
        public PluginInfo pluginInfo { get; set; }
        public List<PluginUIElementGroup> Groups { get; set; }
    }

    public class UserInfo {
        public string Name { get; set; }
    }

    public class UserEventArgs : EventArgs {
        public UserInfo TargetUser { get; set; }
        public List<UserInfo> CurrentUsers { get; set; }
    }

    public class UIEventArgs : EventArgs {
        public Guid ElementId { get; set; }
    }

    public abstract class CFCPlugin {
        public event Action<string, Exception> MessageLogged;
        public event Action<string, byte[], int> HubToastShown;
        public event Action HubTextUpdated;
        public event Action UIUpdated;
        public event Action<bool> HubBackgroundTransparent;
        public event Action AllPresentersStopped;

        public abstract void Load();
        public abstract void UnLoad();
        public abstract void UserConnected(UserEventArgs e);
        public abstract void UserDisconnected(UserEventArgs e);
        public abstract void UserPresentationStart(UserEventArgs e);
        public abstract void UserPresentationEnd(UserEventArgs e);
        public abstract void UIElementEvent(UIEventArgs e);
        public abstract PluginUI GetUI(UserEventArgs e);
        public abstract PluginInfo GetPluginInfo();
        public abstract string GetHubText();

        protected void LogMessage(string message, Exception ex) => MessageLogged?.Invoke(message, ex);
        protected void ShowHubToast(string text, byte[] imageBytes, int seconds) => HubToastShown?.Invoke(text, imageBytes, seconds);
        protected void FireHubTextUpdated() => HubTextUpdated?.Invoke();
        protected void FireUIUpdated() => UIUpdated?.Invoke();
        protected void FireIsHubBackgroundTransparent(bool transparent) => HubBackgroundTransparent?.Invoke(transparent);
        protected void FireStopAllPresenters() => AllPresentersStopped?.Invoke();

        // "/Assembly;component/name": the resource "name" embedded in that assembly.
        protected byte[] ResourceToBytes(Uri uri) {
            var parts = uri.OriginalString.TrimStart('/').Split(new[] { ";component/" }, 2, StringSplitOptions.None);
            using (var stream = Assembly.Load(parts[0]).GetManifestResourceStream(parts[1]))
            using (var bytes = new MemoryStream()) {
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }
    }
}

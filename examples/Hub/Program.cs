// A short hub: loads the SolviNor plug-in as the Intel Unite hub does, prints its info, its UI and all it raises,
// then plays the steps on its command line: connect NAME, disconnect NAME, present NAME,NAME..., end,
// press LABEL-or-ELEMENT-ID (waits until the plug-in's handler has ended), wait SECONDS, unload.
using Intel.CFC.Plugin;
using SolviNor;
using System;
using System.Linq;
using System.Threading;

namespace Hub {
    // The hub's context for the plug-in's async handlers: counts those running, so that a press can wait for its own.
    class Handlers : SynchronizationContext {
        int running;
        public override void OperationStarted() => Interlocked.Increment(ref running);
        public override void OperationCompleted() => Interlocked.Decrement(ref running);
        public void WaitForAll() {
            while (Volatile.Read(ref running) > 0) {
                Thread.Sleep(50);
            }
        }
    }

    static class Program {
        static void Main(string[] args) {
            var plugin = new TeldeToWhiteboard();
            var handlers = new Handlers();
            SynchronizationContext.SetSynchronizationContext(handlers);
            plugin.MessageLogged += (message, ex) => Console.WriteLine("log: " + message + (ex == null ? "" : " " + ex.Message));
            plugin.HubToastShown += (text, image, seconds) => Console.WriteLine("toast: " + text);
            plugin.HubTextUpdated += () => Console.WriteLine("hub text updated: " + plugin.GetHubText());
            plugin.UIUpdated += () => Console.WriteLine("UI updated");
            plugin.HubBackgroundTransparent += transparent => Console.WriteLine("hub background transparent: " + transparent);
            plugin.AllPresentersStopped += () => Console.WriteLine("all presenters stopped");

            plugin.Load();
            var info = plugin.GetPluginInfo();
            Console.WriteLine($"plug-in: {info.Name} {info.Id} | {info.Description} | {info.Company} | {info.Copyright}");
            var ui = plugin.GetUI(new UserEventArgs());
            foreach (var group in ui.Groups) {
                Console.WriteLine($"group: {group.GroupName} (icon {group.ImageBytes.Length} bytes)");
                foreach (var element in group.UIElements) {
                    Console.WriteLine($"  {element.Type} {element.Label} {element.Id} (icon {element.ImageBytes.Length} bytes)");
                }
            }

            for (int i = 0; i < args.Length; i++) {
                var step = args[i];
                var name = step == "end" || step == "unload" ? "" : args[++i];
                Console.WriteLine($"> {step} {name}");
                var user = new UserEventArgs { TargetUser = new UserInfo { Name = name } };
                switch (step) {
                    case "connect": plugin.UserConnected(user); break;
                    case "disconnect": plugin.UserDisconnected(user); break;
                    case "present":
                        plugin.UserPresentationStart(new UserEventArgs { CurrentUsers = name.Split(',').Select(n => new UserInfo { Name = n }).ToList() });
                        break;
                    case "end": plugin.UserPresentationEnd(user); break;
                    case "unload": plugin.UnLoad(); break;
                    case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(name))); break;
                    case "press":
                        var element = ui.Groups.SelectMany(g => g.UIElements).FirstOrDefault(e => e.Label == name);
                        plugin.UIElementEvent(new UIEventArgs { ElementId = element?.Id ?? new Guid(name) });
                        handlers.WaitForAll();
                        break;
                }
            }
        }
    }
}

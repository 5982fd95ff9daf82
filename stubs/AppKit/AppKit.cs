// Stand-in for AppKit, the macOS UI bindings, which exist only on macOS. The status-bar menu is
// shown on the console: NSApplication.Main creates the [Register("AppDelegate")] delegate of the
// entry assembly, calls DidFinishLaunching, lists the menu items and activates the item whose
// title is typed. An NSAlert prints its text and reads its answer (a button title or its first
// letters). When the input ends the program keeps running, as a status-bar app does, until Quit
// or the process is stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Foundation;

namespace AppKit
{
    public enum NSAlertStyle
    {
        Warning,
        Informational,
        Critical
    }

    public enum NSStatusItemLength
    {
        Variable = -1,
        Square = -2
    }

    public class NSApplicationDelegate : NSObject
    {
        public virtual void DidFinishLaunching(NSNotification notification)
        {
        }
    }

    public static class NSApplication
    {
        public static void Init()
        {
        }

        public static void Main(string[] args)
        {
            Type type = Assembly.GetEntryAssembly().GetTypes().First(t => t.GetCustomAttribute<RegisterAttribute>()?.Name == "AppDelegate");
            var appDelegate = (NSApplicationDelegate)Activator.CreateInstance(type);
            appDelegate.DidFinishLaunching(new NSNotification());

            foreach (NSStatusItem item in NSStatusBar.SystemStatusBar.Items)
                Console.WriteLine("Menu: " + string.Join(" | ", item.Menu.Items.Where(i => !i.IsSeparatorItem).Select(i => i.Title)));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                foreach (NSMenu menu in NSStatusBar.SystemStatusBar.Items.Select(i => i.Menu))
                {
                    int index = Array.FindIndex(menu.Items, i => !i.IsSeparatorItem && string.Equals(i.Title, line.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (index >= 0)
                        menu.PerformActionForItem(index);
                }
            }

            Thread.Sleep(Timeout.Infinite);
        }
    }

    public class NSStatusBar : NSObject
    {
        public static NSStatusBar SystemStatusBar { get; } = new NSStatusBar();

        internal List<NSStatusItem> Items { get; } = new List<NSStatusItem>();

        public NSStatusItem CreateStatusItem(NSStatusItemLength length)
        {
            var item = new NSStatusItem();
            Items.Add(item);
            return item;
        }
    }

    public class NSStatusItem : NSObject
    {
        public NSMenu Menu { get; set; }
        public NSImage Image { get; set; }
    }

    public interface INSMenuDelegate
    {
    }

    public class NSMenu : NSObject
    {
        private readonly List<NSMenuItem> items = new List<NSMenuItem>();

        public NSMenu(string title)
        {
            Title = title;
        }

        public string Title { get; }
        public INSMenuDelegate Delegate { get; set; }
        public NSMenuItem[] Items => items.ToArray();

        public void AddItem(NSMenuItem item)
        {
            items.Add(item);
        }

        public void PerformActionForItem(int index)
        {
            items[index].Activate();
        }
    }

    public class NSMenuItem : NSObject
    {
        public NSMenuItem(string title)
        {
            Title = title;
        }

        public static NSMenuItem SeparatorItem => new NSMenuItem("-") { IsSeparatorItem = true };

        public string Title { get; set; }
        public bool IsSeparatorItem { get; private set; }
        public event EventHandler Activated;

        internal void Activate()
        {
            Activated?.Invoke(this, EventArgs.Empty);
        }
    }

    public class NSImage : NSObject
    {
        private NSImage()
        {
        }

        /// <summary>The image file of that name beside the program, or null.</summary>
        public static NSImage ImageNamed(string name)
        {
            return File.Exists(Path.Combine(AppContext.BaseDirectory, name)) ? new NSImage() : null;
        }
    }

    public class NSAlert : NSObject
    {
        public const int FirstButtonReturn = 1000;

        private readonly List<string> buttons = new List<string>();

        public NSAlertStyle AlertStyle { get; set; }
        public string MessageText { get; set; }
        public string InformativeText { get; set; }

        public void AddButton(string title)
        {
            buttons.Add(title);
        }

        /// <summary>
        /// Prints the alert and reads the answer; returns FirstButtonReturn plus the index of the
        /// button it names, the last button when it names none.
        /// </summary>
        public int RunModal()
        {
            Console.WriteLine($"[{AlertStyle}] {MessageText}: {InformativeText} ({string.Join("/", buttons)})");
            if (buttons.Count < 2)
                return FirstButtonReturn;

            string answer = Console.ReadLine()?.Trim() ?? string.Empty;
            int index = answer.Length == 0 ? -1 : buttons.FindIndex(b => b.StartsWith(answer, StringComparison.OrdinalIgnoreCase));
            return FirstButtonReturn + (index >= 0 ? index : buttons.Count - 1);
        }
    }
}

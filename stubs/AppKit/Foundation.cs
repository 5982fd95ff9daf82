// Stand-in for the Foundation part of the macOS bindings, which exist only on macOS: the types the
// status-bar program uses. A user notification is written to the console.
using System;

namespace Foundation
{
    public class NSObject
    {
    }

    public class NSNotification : NSObject
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(string selector)
        {
        }
    }

    public class NSUserNotification : NSObject
    {
        public string Title { get; set; }
        public string InformativeText { get; set; }
    }

    public class NSUserNotificationCenter : NSObject
    {
        public static NSUserNotificationCenter DefaultUserNotificationCenter { get; } = new NSUserNotificationCenter();

        public void DeliverNotification(NSUserNotification notification)
        {
            Console.WriteLine($"[notification] {notification.Title}: {notification.InformativeText}");
        }
    }
}

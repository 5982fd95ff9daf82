/*
 * Posts a user notification through the default notification center, adding an "Error: " prefix to
 * the text when success is false and leaving it unchanged otherwise.
 */
using Foundation;

namespace VirtualZPLPrinterMacOS
{
    static class SystemTools
    {
        public static void ShowNotification(string title, string text, bool success)
        {
            NSUserNotification notification = new NSUserNotification
            {
                Title = title,
                InformativeText = (success ? "" : "Error: ") + text
            };
            NSUserNotificationCenter.DefaultUserNotificationCenter.DeliverNotification(notification);
        }
    }
}

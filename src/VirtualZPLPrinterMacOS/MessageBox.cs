using AppKit;

namespace VirtualZPLPrinterMacOS
{
    static class MessageBox
    {
        public enum DialogResult
        {
            Yes,
            No
        }

        public static void Show(string text, NSAlertStyle style)
        {
            NSAlert alert = CreateAlert(text, style);
            alert.AddButton("OK");
            alert.RunModal();
        }

        public static DialogResult ShowYesNo(string text, NSAlertStyle style)
        {
            NSAlert alert = CreateAlert(text, style);
            alert.AddButton("Yes");
            alert.AddButton("No");
            return alert.RunModal() == NSAlert.FirstButtonReturn ? DialogResult.Yes : DialogResult.No;
        }

        private static NSAlert CreateAlert(string text, NSAlertStyle style)
        {
            return new NSAlert
            {
                AlertStyle = style,
                MessageText = MainProgram.NAME,
                InformativeText = text
            };
        }
    }
}

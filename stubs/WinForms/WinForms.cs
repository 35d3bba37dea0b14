// Stand-in for Windows Forms and System.Drawing on machines without the Windows desktop: only the
// members Program.cs calls. There is no tray or message box here; MessageBox writes to standard
// output and Application.Run blocks like a message loop with no window.
using System.Drawing;

namespace System.Windows.Forms
{
    public enum HighDpiMode { SystemAware, PerMonitorV2 }
    public enum MessageBoxButtons { OK }
    public enum MessageBoxIcon { None, Information }
    public enum DialogResult { None, OK }

    public static class Application
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => true;
        public static void EnableVisualStyles() { }
        public static void Run(ApplicationContext context) => Thread.Sleep(Timeout.Infinite);
    }

    public class ApplicationContext { }

    public static class MessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            Console.WriteLine(caption);
            Console.WriteLine(text);
            return DialogResult.OK;
        }
    }

    public class ToolStripItem
    {
        public string? Text { get; set; }
        public event EventHandler? Click;
    }

    public class ToolStripSeparator : ToolStripItem { }

    public class ToolStripItemCollection : List<ToolStripItem>
    {
        public ToolStripItem Add(string text, Image? image, EventHandler? onClick)
        {
            var item = new ToolStripItem { Text = text };
            if (onClick != null) item.Click += onClick;
            Add(item);
            return item;
        }
    }

    public class ContextMenuStrip
    {
        public ToolStripItemCollection Items { get; } = new();
    }

    public class NotifyIcon : IDisposable
    {
        public string Text { get; set; } = "";
        public bool Visible { get; set; }
        public Icon? Icon { get; set; }
        public ContextMenuStrip? ContextMenuStrip { get; set; }
        public event EventHandler? DoubleClick;
        public void Dispose() => Visible = false;
    }
}

namespace System.Drawing
{
    public class Image { }

    public class Icon
    {
        public static Icon? ExtractAssociatedIcon(string filePath) => File.Exists(filePath) ? new Icon() : null;
    }

    public static class SystemIcons
    {
        public static Icon Application { get; } = new();
    }
}

/*
 * Registers system-wide hot keys through user32 against a hidden native window and turns each
 * WM_HOTKEY that window receives into a KeyPressed event. The window is made on the first
 * RegisterHotKey call, and its event is relayed with the HotKeys object as sender. Successful
 * registrations take ids 1, 2, 3 and so on, and Dispose unregisters them before destroying the
 * handle.
 */
namespace Vellevio
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    /// <summary>
    /// The values are the fsModifiers bits RegisterHotKey takes and WM_HOTKEY reports back in
    /// lParam's low word, so the enum is cast straight to and from them.
    /// </summary>
    [Flags]
    public enum ModifierKeys : uint
    {
        Alt = 1,
        Control = 2,
        Shift = 4,
        Win = 8
    }

    public class KeyPressedEventArgs : EventArgs
    {
        public ModifierKeys Modifier { get; }
        public Keys Key { get; }

        public KeyPressedEventArgs(ModifierKeys modifier, Keys key)
        {
            Modifier = modifier;
            Key = key;
        }
    }

    /// <summary>
    /// System-wide hot keys through user32's RegisterHotKey; a WM_HOTKEY raises KeyPressed.
    /// </summary>
    public sealed class HotKeys : IDisposable
    {
        private const int WM_HOTKEY = 0x0312;

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private sealed class Window : NativeWindow
        {
            public event EventHandler<KeyPressedEventArgs> KeyPressed;

            public Window()
            {
                CreateHandle(new CreateParams());
            }

            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);

                if (m.Msg == WM_HOTKEY)
                {
                    // The low word of lParam holds the modifiers, the high word the key.
                    Keys key = (Keys)(((int)m.LParam >> 16) & 0xFFFF);
                    // For example, lParam 0x00410002 gives key 0x41, which is Keys.A, and modifier
                    // 2, which is Control.
                    ModifierKeys modifier = (ModifierKeys)((int)m.LParam & 0xFFFF);
                    KeyPressed?.Invoke(this, new KeyPressedEventArgs(modifier, key));
                }
            }
        }

        private Window window;
        /// <summary>
        /// Count of successful registrations and also the highest id in use; the ids in use run
        /// from 1 to currentId.
        /// </summary>
        private int currentId;

        public event EventHandler<KeyPressedEventArgs> KeyPressed;

        /// <summary>
        /// False when the key can't be registered: another program holds it, or there is no user32
        /// (as under Mono).
        /// </summary>
        public bool RegisterHotKey(ModifierKeys modifier, Keys key)
        {
            try
            {
                if (window == null)
                {
                    window = new Window();
                    window.KeyPressed += (sender, e) => KeyPressed?.Invoke(this, e);
                }

                // The id is claimed only after a success, so a refused key leaves no hole in the
                // run of ids that Dispose walks.
                if (!RegisterHotKey(window.Handle, currentId + 1, (uint)modifier, (uint)key))
                {
                    return false;
                }

                currentId++;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
            for (int i = currentId; i > 0; i--)
            {
                UnregisterHotKey(window.Handle, i);
            }

            window?.DestroyHandle();
        }
    }
}

// Stands in for Outlook's window frame: what the explorer and inspector windows share, the add-in's ribbon tab
// (drawn from its ADXRibbonTab components) and the places of the add-in's regions (ADXOlForm).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AddinExpress.MSO;
using AddinExpress.OL;
using Microsoft.Office.Interop.Outlook;

namespace OutlookStandIn
{
    abstract class HostWindow : Form
    {
        public static readonly List<HostWindow> Open = new List<HostWindow>();
        protected readonly ADXAddinModule Module;
        public readonly object OlWindow;  // the ExplorerClass or InspectorClass of the window

        protected HostWindow(ADXAddinModule module, object owner)
        {
            Module = module;
            OlWindow = owner;
            Open.Add(this);
            FormClosed += (s, e) => { Open.Remove(this); if (active == this) active = null; };
            Activated += (s, e) => Activate(this);
            Font = new Font(FontFamily.GenericSansSerif, 9f);
        }

        static Form active;

        /// <summary>Raises the explorer's or inspector's Activate event (ExplorerActivate, InspectorActivate).</summary>
        protected abstract void ActivateModel();

        /// <summary>The window top became the active one: a host window raises its Activate event, once per activation.</summary>
        protected static void Activate(Form top, bool raise = true)
        {
            if (top == active) return;
            active = top;
            if (raise && top is HostWindow w) w.ActivateModel();
        }

        /// <summary>A window manager activates a window when it is clicked; without one (Xvfb) no window is ever
        /// activated, so the first click or key press in a window (or in a dialog, and back) counts as its activation.</summary>
        public class InputActivation : IMessageFilter
        {
            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg != 0x0201 && m.Msg != 0x0204 && m.Msg != 0x0100) return false;  // WM_LBUTTONDOWN, WM_RBUTTONDOWN, WM_KEYDOWN
                var c = Control.FromHandle(m.HWnd);
                while (c != null && !(c is Form f && f.TopLevel)) c = c.Parent;
                if (c != null) Activate((Form)c);
                return false;
            }
        }

        public static HostWindow Of(object explorerOrInspector) => Open.FirstOrDefault(w => Equals(w.OlWindow, explorerOrInspector));

        /// <summary>ADXAddinModule.PlaceRegion: a new region form goes into the window of its explorer or inspector.</summary>
        public static void Place(ADXOlFormsCollectionItem item, ADXOlForm form) => Of(form.ExplorerObj ?? form.InspectorObj)?.Embed(item, form);

        protected abstract void Embed(ADXOlFormsCollectionItem item, ADXOlForm form);

        /// <summary>Places the regions made before this window was.</summary>
        protected void PlaceExistingRegions()
        {
            foreach (var item in Items<ADXOlFormsCollectionItem>()) { var f = item.GetForm(OlWindow); if (f != null) Embed(item, f); }
        }

        protected IEnumerable<T> Items<T>() => Module?.GetContainer()?.Components.OfType<T>() ?? Enumerable.Empty<T>();

        protected static void DockRegion(Control area, ADXOlForm form, DockStyle dock, Control fill)
        {
            if (form.Parent == area) return;
            form.Dock = dock;
            area.Controls.Add(form);
            fill.BringToFront();
        }

        /// <summary>The add-in's ribbon tabs for this kind of window (ribbon), as tab pages; context is OlWindow.</summary>
        protected TabControl MakeRibbon(ADXRibbons ribbon)
        {
            var tabs = new TabControl { Dock = DockStyle.Top, Height = 122 };
            foreach (var tab in Items<ADXRibbonTab>().Where(t => (t.Ribbons & ribbon) != 0))
            {
                var page = new TabPage();
                Follow(tab, () => page.Text = tab.Caption ?? "");
                var row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
                foreach (var group in tab.Controls.OfType<ADXRibbonGroup>().Where(g => (g.Ribbons & ribbon) != 0))
                {
                    var box = new GroupBox { Height = 88 };
                    foreach (var c in group.Controls) box.Controls.Add(MakeControl(c, () => Arrange(box)));
                    Follow(group, () => { box.Text = group.Caption ?? ""; box.Visible = group.Visible; });
                    Arrange(box);
                    row.Controls.Add(box);
                }
                page.Controls.Add(row);
                tabs.TabPages.Add(page);
            }
            return tabs;
        }

        // Lays a group out as Office does: large buttons in a column of their own, others up to three a column.
        static void Arrange(GroupBox box)
        {
            int x = 6, y = 18, column = 0;
            foreach (Control k in box.Controls)
            {
                if (!(k.Tag is bool visible) || !visible) continue;
                var size = k.AutoSize ? k.GetPreferredSize(Size.Empty) : k.Size;
                bool large = !k.AutoSize;
                if (large || y + size.Height > box.Height - 4) { x += column + (column > 0 ? 4 : 0); y = 18; column = 0; }
                k.Location = new Point(x, y);
                if (large) { x += size.Width + 4; continue; }
                y += size.Height + 2;
                column = Math.Max(column, size.Width);
            }
            box.Width = Math.Max(60, x + column + 6);
        }

        Control MakeControl(ADXRibbonControl c, Action arrange)
        {
            switch (c)
            {
                case ADXRibbonButton b:
                    var button = new Button { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
                    if (b.Size == ADXRibbonXControlSize.Large) { button.AutoSize = false; button.Size = new Size(72, 62); button.TextImageRelation = TextImageRelation.ImageAboveText; }
                    if (b.ImageList != null && b.Image >= 0 && b.Image < b.ImageList.Images.Count) button.Image = b.ImageList.Images[b.Image];
                    button.Click += (s, e) => b.PerformClick(OlWindow);
                    Follow(b, () => { button.Text = b.Caption ?? ""; button.Tag = button.Visible = b.Visible; arrange(); });
                    return button;
                case ADXRibbonCheckBox k:
                    var check = new CheckBox { AutoSize = true, AutoCheck = false };
                    check.Click += (s, e) => k.PerformClick(OlWindow, !k.Pressed);
                    Follow(k, () => { check.Text = k.Caption ?? ""; check.Tag = check.Visible = k.Visible; check.Checked = k.Pressed; arrange(); });
                    return check;
                default:
                    var label = new Label { AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
                    Follow(c, () => { label.Text = c.Caption ?? ""; label.Tag = label.Visible = c.Visible; arrange(); });
                    return label;
            }
        }

        /// <summary>Applies update now and whenever the ribbon control changes (on the UI thread), until this window closes.</summary>
        void Follow(ADXRibbonControl c, Action update)
        {
            update();
            EventHandler changed = (s, e) =>
            {
                if (IsDisposed) return;
                if (InvokeRequired) BeginInvoke((MethodInvoker)(() => { if (!IsDisposed) update(); })); else update();
            };
            c.Changed += changed;
            FormClosed += (s, e) => c.Changed -= changed;
        }

        protected static Label Caption(string text) => new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 3, 3) };

        protected static string BodyText(MailItem m)
        {
            var body = m.Body;
            if (!string.IsNullOrEmpty(body)) return body;
            var html = m.HTMLBody ?? "";
            html = Regex.Replace(html, @"<(head|style|script)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"<br\s*/?>|</p>|</div>|</tr>", "\r\n", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", "")).Trim();
        }

        protected static string Html(string text) =>
            "<html><body>" + WebUtility.HtmlEncode(text).Replace("\r\n", "\n").Replace("\n", "<br>") + "</body></html>";

        protected static DateTime When(MailItem m) => m.ReceivedTime.Year > 1 ? m.ReceivedTime : m.SentOn;

        protected static string Date(DateTime d) => d.Year > 1 && d.Year < 4000 ? d.ToString("yyyy-MM-dd HH:mm") : "";
    }
}

// Stands in for Add-in Express's ribbon components (AddinExpress.MSO.ADXRibbonTab, -Group, -Button, -CheckBox,
// -Label) and Office's IRibbonControl. The host draws them and follows their Changed event.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AddinExpress.MSO
{
    public delegate void ADXRibbonOnAction_EventHandler(object sender, IRibbonControl control, bool pressed);

    /// <summary>The control Office passes to a ribbon callback: its Id, and Context, the explorer or inspector of the window.</summary>
    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
    }

    [Flags] public enum ADXRibbons { msrOutlookMailRead = 1, msrOutlookMailCompose = 2, msrOutlookExplorer = 4 }
    public enum ADXRibbonXControlSize { Regular, Large }

    public abstract class ADXRibbonControl : Component
    {
        string caption;
        bool visible = true;

        protected ADXRibbonControl(IContainer container) { container.Add(this); }

        public string Id { get; set; }
        public ADXRibbons Ribbons { get; set; }
        public Color ImageTransparentColor { get; set; }
        public string Caption { get => caption; set => Set(ref caption, value); }
        public bool Visible { get => visible; set => Set(ref visible, value); }

        /// <summary>Host: raised (on the thread that made the change) when Caption, Visible or Pressed changes.</summary>
        public event EventHandler Changed;

        protected void Set<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ADXRibbonTab : ADXRibbonControl
    {
        public ADXRibbonTab(IContainer container) : base(container) { }
        public List<ADXRibbonControl> Controls { get; } = new List<ADXRibbonControl>();
    }

    public class ADXRibbonGroup : ADXRibbonControl
    {
        public ADXRibbonGroup(IContainer container) : base(container) { }
        public List<ADXRibbonControl> Controls { get; } = new List<ADXRibbonControl>();
    }

    public class ADXRibbonLabel : ADXRibbonControl
    {
        public ADXRibbonLabel(IContainer container) : base(container) { }
    }

    public class ADXRibbonButton : ADXRibbonControl
    {
        public ADXRibbonButton(IContainer container) : base(container) { }
        public int Image { get; set; } = -1;
        public ImageList ImageList { get; set; }
        public string ImageMso { get; set; }
        public ADXRibbonXControlSize Size { get; set; }
        public event ADXRibbonOnAction_EventHandler OnClick;

        /// <summary>Host: the user clicked the button in the window whose explorer or inspector is context.</summary>
        public void PerformClick(object context) =>
            ADXAddinModule.Call((Caption ?? Id) + " OnClick", () => OnClick?.Invoke(this, new RibbonControl(Id, context), false));
    }

    public class ADXRibbonCheckBox : ADXRibbonControl
    {
        bool pressed;
        public ADXRibbonCheckBox(IContainer container) : base(container) { }
        public bool Pressed { get => pressed; set => Set(ref pressed, value); }
        public event ADXRibbonOnAction_EventHandler OnClick;

        /// <summary>Host: the user toggled the check box to pressed: Pressed is set, then OnClick is raised.</summary>
        public void PerformClick(object context, bool pressed)
        {
            Pressed = pressed;
            ADXAddinModule.Call((Caption ?? Id) + " OnClick", () => OnClick?.Invoke(this, new RibbonControl(Id, context), pressed));
        }
    }

    class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id, object context) { Id = id; Context = context; }
        public string Id { get; }
        public object Context { get; }
    }
}

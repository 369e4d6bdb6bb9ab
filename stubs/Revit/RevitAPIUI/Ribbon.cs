// Stand-in for Autodesk Revit's API (RevitAPIUI.dll): UIControlledApplication and the ribbon. See stubs/Revit/README.md.
using System.Collections.Generic;
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    /// <summary>Что Revit даёт надстройке при запуске: лента, хранится в памяти.</summary>
    public partial class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.ContainsKey(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("Вкладка уже есть: " + tabName);
            _tabs[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            // Neither a missing tab nor a duplicate panel name is checked: an unknown tab gives
            // KeyNotFoundException, whereas Revit throws ArgumentException in both cases.
            var panel = new RibbonPanel(panelName);
            _tabs[tabName].Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => new List<RibbonPanel>(_tabs[tabName]);
    }

    public partial class RibbonPanel
    {
        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData) =>
            itemData is PushButtonData pd ? new PushButton(pd) : (RibbonItem)new SplitButton((SplitButtonData)itemData);
    }

    public abstract partial class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
    }

    public abstract partial class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        public string Text { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public partial class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public partial class SplitButtonData : ButtonData
    {
        public SplitButtonData(string name, string text) : base(name, text) { }
    }

    public abstract partial class RibbonItem
    {
        protected RibbonItem(RibbonItemData data) { Name = data.Name; ToolTip = data.ToolTip; }
        public string Name { get; }
        public string ToolTip { get; set; }
    }

    public abstract partial class RibbonButton : RibbonItem
    {
        protected RibbonButton(ButtonData data) : base(data) { LargeImage = data.LargeImage; }
        public ImageSource LargeImage { get; set; }
    }

    public partial class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data) { }
    }

    public partial class SplitButton : RibbonButton
    {
        internal SplitButton(SplitButtonData data) : base(data) { }

        /// <summary>
        /// The new button is not stored, so the split button keeps no list of its items, unlike
        /// Revit.
        /// </summary>
        public PushButton AddPushButton(PushButtonData buttonData) => new PushButton(buttonData);
    }
}

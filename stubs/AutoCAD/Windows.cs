// Stand-in for AutoCAD's ribbon (Autodesk.Windows): the ribbon's tabs, panels and buttons. Clicking a
// button runs its command handler with the button as the parameter.
using System.Collections.Generic;
using System.Windows.Input;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; } = new RibbonControl();
    }

    public class RibbonControl
    {
        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
    }

    public class RibbonTab
    {
        public string Title { get; set; }

        public string Id { get; set; }

        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }

        public List<RibbonButton> Items { get; } = new List<RibbonButton>();
    }

    public class RibbonButton
    {
        public string Text { get; set; }

        public bool ShowText { get; set; }

        public object CommandParameter { get; set; }

        public ICommand CommandHandler { get; set; }
    }
}

// Autodesk.AutoCAD.Windows: the plug-in imports this namespace but calls none of its types; this
// empty class only makes the namespace exist.
namespace Autodesk.AutoCAD.Windows
{
    internal static class Namespace
    {
    }
}

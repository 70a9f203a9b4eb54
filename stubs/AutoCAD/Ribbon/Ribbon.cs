// Parte del stand-in de AutoCAD: la cinta (Autodesk.Windows). Aquí no hay interfaz de AutoCAD, así que
// ComponentManager.Ribbon es siempre null (como AutoCAD sin interfaz gráfica) y el plug-in no crea su tab.
// Los tipos WPF de la API real (ImageSource, Orientation) van como object para que carguen en Mono.
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl Ribbon => null!;
    }

    public class RibbonControl
    {
        public RibbonTabCollection Tabs { get; } = new RibbonTabCollection();
    }

    public class RibbonTabCollection : Collection<RibbonTab> { }
    public class RibbonPanelCollection : Collection<RibbonPanel> { }
    public class RibbonItemCollection : Collection<RibbonItem> { }

    public class RibbonTab
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public bool IsActive { get; set; }
        public RibbonPanelCollection Panels { get; } = new RibbonPanelCollection();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource? Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; } = "";
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public enum RibbonItemSize { Standard, Large }

    public class RibbonItem
    {
        public string Id { get; set; } = "";
        public string Text { get; set; } = "";
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public object? Image { get; set; }
        public object? LargeImage { get; set; }
        public object? ToolTip { get; set; }
        public bool IsEnabled { get; set; } = true;
    }

    public class RibbonButton : RibbonItem
    {
        public object? Orientation { get; set; }
        public bool IsCheckable { get; set; }
        public bool IsChecked { get; set; }
        public ICommand? CommandHandler { get; set; }
    }

    public class RibbonRowPanel : RibbonItem
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonRowBreak : RibbonItem { }

    public class RibbonSeparator : RibbonItem { }
}

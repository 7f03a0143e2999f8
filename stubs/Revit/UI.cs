// Stand-in of Revit's API, Autodesk.Revit.UI and Autodesk.Revit.Attributes: only the members that
// DordeTec calls, and those that the stand-in's program needs to start it and press its buttons.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Only Succeeded exists here; Revit's Result also has Cancelled and Failed.
    /// </summary>
    public enum Result { Succeeded }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalEvent
    {
        /// <summary>
        /// Revit's main thread: raised handlers, and the names of pressed buttons, wait here for
        /// the host to run them one at a time.
        /// </summary>
        public static readonly BlockingCollection<object> MainThread = new BlockingCollection<object>();
        readonly IExternalEventHandler _handler;

        ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) { return new ExternalEvent(handler); }
        /// <summary>
        /// Queues the handler for the host's loop and returns nothing; Revit's Raise returns an
        /// ExternalEventRequest.
        /// </summary>
        public void Raise() { MainThread.Add(_handler); }
    }

    public class UIApplication
    {
        public UIApplication(UIDocument activeUIDocument) { ActiveUIDocument = activeUIDocument; }
        public UIDocument ActiveUIDocument { get; private set; }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; private set; }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; private set; }
    }

    public class UIControlledApplication
    {
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();

        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            var panel = new RibbonPanel(panelName);
            Panels.Add(panel);
            return panel;
        }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; private set; }
        public List<PushButtonData> Items { get; } = new List<PushButtonData>();
        /// <summary>
        /// Returns nothing here; Revit's AddItem returns the created RibbonItem.
        /// </summary>
        public void AddItem(PushButtonData item) { Items.Add(item); }
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name; Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string Name { get; private set; }
        public string Text { get; private set; }
        public string AssemblyName { get; private set; }
        public string ClassName { get; private set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        /// <summary>
        /// The mode is dropped here; Revit reads it from the command class.
        /// </summary>
        public TransactionAttribute(TransactionMode mode) { }
    }
}

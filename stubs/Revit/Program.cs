// Stand-in of Revit, the host program: plays Revit's part for DordeTec. It reads an add-in
// manifest, starts its applications, opens one document and runs Revit's main thread.
// Start: dotnet run --project stubs/Revit -- <path of DordeTec.addin> [DisplayStyle]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

static class Program
{
    static int Main(string[] args)
    {
        var manifest = Path.GetFullPath(args[0]);
        var ui = new UIControlledApplication();
        var apps = new List<IExternalApplication>();
        // Only AddIn entries of Type Application are loaded here; Revit also loads entries of Type
        // Command from a manifest.
        foreach (var addIn in XDocument.Load(manifest).Root.Elements("AddIn").Where(a => (string)a.Attribute("Type") == "Application"))
        {
            var assembly = Path.Combine(Path.GetDirectoryName(manifest), (string)addIn.Element("Assembly"));
            var app = (IExternalApplication)Create(assembly, (string)addIn.Element("FullClassName"));
            app.OnStartup(ui);
            apps.Add(app);
        }
        foreach (var panel in ui.Panels)
        {
            Console.WriteLine("Panel " + panel.Name);
            foreach (var button in panel.Items) Console.WriteLine("  button " + button.Name + ": " + button.Text.Replace("\n", " "));
        }

        var document = new Document(args.Length > 1 ? Enum.Parse<DisplayStyle>(args[1]) : DisplayStyle.Wireframe);
        var uiApp = new UIApplication(new UIDocument(document));
        Console.WriteLine("Opened a document, active view " + document.ActiveView.DisplayStyle + ". Type a button's name to press it.");
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) ExternalEvent.MainThread.Add(line.Trim());
            ExternalEvent.MainThread.CompleteAdding();
        }) { IsBackground = true }.Start();

        // Revit's main thread: raised external events and pressed buttons, one at a time.
        foreach (var item in ExternalEvent.MainThread.GetConsumingEnumerable())
        {
            var handler = item as IExternalEventHandler;
            if (handler != null)
            {
                Console.WriteLine("External event " + handler.GetName());
                handler.Execute(uiApp);
                continue;
            }
            var pressed = ui.Panels.SelectMany(p => p.Items).FirstOrDefault(b => b.Name == (string)item);
            if (pressed == null) { Console.WriteLine("No button is named '" + item + "'."); continue; }
            string message = "";
            var command = (IExternalCommand)Create(pressed.AssemblyName, pressed.ClassName);
            var result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
            Console.WriteLine(pressed.Name + ": " + result + ", active view " + document.ActiveView.DisplayStyle);
        }
        foreach (var app in apps) app.OnShutdown(ui);
        return 0;
    }

    static object Create(string assemblyPath, string className)
    {
        return Assembly.LoadFrom(assemblyPath).CreateInstance(className);
    }
}

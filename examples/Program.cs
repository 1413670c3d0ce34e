using System;
using System.IO;
using torneTec.HostCoreServer;
using torneTec.HostCoreServer.DataModel;

// A small consistent tree: a node holding a sorted node, values and a read-only value.
var root = new ConsistentNode("Machine",
    new ConsistentValue("Speed", "rpm", 1200.0),
    new ReadOnlyValue("Serial", "", "SN-042"),
    new ConsistentSortedNode("Axes",
        new ConsistentValue("X", "mm", 10.0),
        new ConsistentValue("Y", "mm", 20.0)));
Console.WriteLine($"built: Speed = {root.GetValue("Speed").Value}, Axes = {string.Join(", ", root.GetNode("Axes").Names)}");

// Change a value through a working copy and commit it.
var working = root.CreateWorkingNode();
((IWorkingValue)working["Speed"]).Value = 1500.0;
Console.WriteLine($"working commit: {working.Commit()}, Speed = {root.GetValue("Speed").Value}");

// Add and change elements through a proxy, then sync them into the consistent tree.
using (var proxy = new ProxyManager2(root))
{
    proxy.Insert("Machine\\Axes", 1, new ConsistentValue("Z", "mm", 5.0));
    var workingRoot = (IWorkingNode)proxy.CreateWorking();
    ((IWorkingValue)workingRoot["Axes\\X"]).Value = 11.0;
    proxy.UpdateConsistent();
}
Console.WriteLine($"proxy sync: Axes = {string.Join(", ", root.GetNode("Axes").Names)}, X = {root.GetValue("Axes\\X").Value}");

// Save the tree to XML and load it back.
var path = Path.Combine(Path.GetTempPath(), "HostCoreServerExample.xml");
var factory = new DataModelFactory();
factory.SaveDataModel(path, new IConsistentElement[] { root }, false);
var loaded = factory.LoadDataModel(path)[0];
Console.WriteLine($"saved and loaded {path}: equal = {loaded.GetElementDiffTo(root) == null}");
File.Delete(path);

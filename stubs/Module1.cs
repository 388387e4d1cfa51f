// Stand-in for the scene-file writer, which cannot be had here: the LiNwc* functions that the
// add-in's wrappers call, with handles as long and the objects kept in a table. Writing a scene
// writes a plain indented text listing of its groups, attributes and properties in the order
// they were added; the real binary format is not rebuilt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

/// <summary>
/// Add refuses to run before LiNwcApiInitialise and hands out handles from a counter that only
/// grows, under a lock on the table. Get fails when a handle is unknown or holds another kind of
/// object. Destroy only drops the table entry, so a group already added to a scene stays in its
/// tree and is still written. LiNwcSceneWriteCache walks the tree depth first, adding two spaces of
/// indent for each level.
/// </summary>
public static class Module1
{
    private class Node
    {
        public string Name = "";
        public bool Layer;
        public List<Node> Children = new List<Node>();
        public List<Attribute> Attributes = new List<Attribute>();
    }

    private class Attribute
    {
        public string Name = "", InternalName = "";
        public List<string> Properties = new List<string>();
    }

    private class Data
    {
        public object Value;
    }

    private static readonly Dictionary<long, object> s_objects = new Dictionary<long, object>();
    private static long s_next_handle;
    private static bool s_initialised;

    public static void LiNwcApiInitialise() { s_initialised = true; }
    public static void LiNwcApiTerminate() { s_initialised = false; }

    private static long Add(object obj)
    {
        if (!s_initialised)
            throw new InvalidOperationException("The writer API is not initialised.");
        lock (s_objects)
        {
            s_objects[++s_next_handle] = obj;
            return s_next_handle;
        }
    }

    private static T Get<T>(long handle)
    {
        lock (s_objects)
        {
            if (s_objects.TryGetValue(handle, out object obj) && obj is T found)
                return found;
        }
        throw new ArgumentException("Invalid handle " + handle + ".");
    }

    private static void Destroy(long handle)
    {
        lock (s_objects) s_objects.Remove(handle);
    }

    // The scene is a group without a name of its own.
    public static long LiNwcSceneCreate() => Add(new Node());
    public static void LiNwcSceneAddNode(long scene, long node) => Get<Node>(scene).Children.Add(Get<Node>(node));
    public static void LiNwcSceneDestroy(long scene) => Destroy(scene);

    public static void LiNwcSceneWriteCache(long scene, string filename)
    {
        using (var writer = new StreamWriter(filename))
        {
            foreach (Node node in Get<Node>(scene).Children)
                Write(writer, node, "");
        }
    }

    private static void Write(TextWriter writer, Node node, string indent)
    {
        writer.WriteLine(indent + (node.Layer ? "Layer: " : "Group: ") + node.Name);
        foreach (Attribute attribute in node.Attributes)
        {
            writer.WriteLine(indent + "  Attribute: " + attribute.Name + " (" + attribute.InternalName + ")");
            foreach (string property in attribute.Properties)
                writer.WriteLine(indent + "    " + property);
        }
        foreach (Node child in node.Children)
            Write(writer, child, indent + "  ");
    }

    public static long LiNwcGroupCreate() => Add(new Node());
    public static void LiNwcNodeSetName(long node, string name) => Get<Node>(node).Name = name;
    public static void LiNwcGroupSetLayer(long group, bool layer) => Get<Node>(group).Layer = layer;
    public static void LiNwcGroupAddNode(long group, long node) => Get<Node>(group).Children.Add(Get<Node>(node));
    public static void LiNwcNodeAddAttribute(long node, long attribute) => Get<Node>(node).Attributes.Add(Get<Attribute>(attribute));
    public static void LiNwcNodeDestroy(long node) => Destroy(node);

    public static long LiNwcPropertyAttributeCreate() => Add(new Attribute());

    public static void LiNwcAttributeSetName(long attribute, string name, string internalName)
    {
        Attribute found = Get<Attribute>(attribute);
        found.Name = name;
        found.InternalName = internalName;
    }

    // The value is copied, so the data may be destroyed once it is added.
    public static void LiNwcPropertyAttributeAddProperty(long attribute, string name, string internalName, long data) =>
        Get<Attribute>(attribute).Properties.Add(name + " (" + internalName + ") = "
            + Convert.ToString(Get<Data>(data).Value, CultureInfo.InvariantCulture));

    public static void LiNwcAttributeDestroy(long attribute) => Destroy(attribute);

    public static long LiNwcDataCreate() => Add(new Data());
    public static void LiNwcDataSetFloat(long data, double value) => Get<Data>(data).Value = value;
    public static void LiNwcDataSetInt(long data, long value) => Get<Data>(data).Value = value;
    public static void LiNwcDataSetString(long data, string value) => Get<Data>(data).Value = value;
    public static void LiNwcDataDestroy(long data) => Destroy(data);
}

using System.Runtime.InteropServices;

namespace NavisWorks23
{
    /// <summary>
    /// The scene being filled, as the writer's handle; the same 8-byte layout as LcNwcAutodeskMaterial.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct LcNwcScene
    {
        internal long handle;

        public static unsafe LcNwcScene* Create()
        {
            LcNwcScene* scene = (LcNwcScene*)Marshal.AllocHGlobal(sizeof(LcNwcScene));
            scene->handle = Module1.LiNwcSceneCreate();
            return scene;
        }

        public static unsafe void AddNode(LcNwcScene* scene, GroupNode node)
        {
            Module1.LiNwcSceneAddNode(scene->handle, node.Handle());
        }

        public static unsafe void WriteCache(LcNwcScene* scene, string filename)
        {
            Module1.LiNwcSceneWriteCache(scene->handle, filename);
        }

        public static unsafe void Destroy(LcNwcScene* scene)
        {
            Module1.LiNwcSceneDestroy(scene->handle);
            Marshal.FreeHGlobal((System.IntPtr)scene);
        }
    }

    /// <summary>
    /// One property value, as the writer's handle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct LcNwcData
    {
        internal long handle;

        /// <summary>
        /// Doubles become floats and whole numbers integers; anything else is written as its text.
        /// </summary>
        public static unsafe LcNwcData* Create(object value)
        {
            LcNwcData* data = (LcNwcData*)Marshal.AllocHGlobal(sizeof(LcNwcData));
            data->handle = Module1.LiNwcDataCreate();
            if (value is double)
                Module1.LiNwcDataSetFloat(data->handle, (double)value);
            else if (value is int || value is long)
                Module1.LiNwcDataSetInt(data->handle, System.Convert.ToInt64(value));
            else
                Module1.LiNwcDataSetString(data->handle, System.Convert.ToString(value));
            return data;
        }

        public static unsafe void Destroy(LcNwcData* data)
        {
            Module1.LiNwcDataDestroy(data->handle);
            Marshal.FreeHGlobal((System.IntPtr)data);
        }
    }

    /// <summary>
    /// A named tab of properties on a node, as the writer's handle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct LcNwcPropertyAttribute
    {
        internal long handle;

        public static unsafe LcNwcPropertyAttribute* Create(string name, string internalName)
        {
            LcNwcPropertyAttribute* attribute = (LcNwcPropertyAttribute*)Marshal.AllocHGlobal(sizeof(LcNwcPropertyAttribute));
            attribute->handle = Module1.LiNwcPropertyAttributeCreate();
            Module1.LiNwcAttributeSetName(attribute->handle, name, internalName);
            return attribute;
        }

        // The writer copies the value, so the caller still owns data.
        public static unsafe void AddProperty(LcNwcPropertyAttribute* attribute, string name, string internalName, LcNwcData* data)
        {
            Module1.LiNwcPropertyAttributeAddProperty(attribute->handle, name, internalName, data->handle);
        }

        public static unsafe void Destroy(LcNwcPropertyAttribute* attribute)
        {
            Module1.LiNwcAttributeDestroy(attribute->handle);
            Marshal.FreeHGlobal((System.IntPtr)attribute);
        }
    }
}

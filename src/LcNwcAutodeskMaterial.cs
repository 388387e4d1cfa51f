/*
 * Wraps an eight-byte native handle and releases it through the native attribute-destroy call.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)]
public struct LcNwcAutodeskMaterial
{
    private long handle;

    public static unsafe void Destroy(LcNwcAutodeskMaterial* material)
    {
        Module1.LiNwcAttributeDestroy(material->handle);
    }
}

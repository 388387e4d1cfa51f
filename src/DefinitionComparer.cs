/*
 * Lets parameter definitions act as keys in hashed collections. Equals and GetHashCode split on
 * the same two definition kinds, so any two definitions judged equal also hash alike.
 */
using System;

namespace NavisWorks23
{
    using Autodesk.Revit.DB;

    // Compares parameter definitions by element id for internal definitions and by GUID for shared ones
    internal class DefinitionComparer : System.Collections.Generic.IEqualityComparer<Definition>
    {
        public virtual bool Equals(Definition x, Definition y)
        {
            InternalDefinition xInternal = x as InternalDefinition;
            InternalDefinition yInternal = y as InternalDefinition;
            if (xInternal != null && yInternal != null)
            {
                return NativeModule.ElementIdValue(xInternal.Id) == NativeModule.ElementIdValue(yInternal.Id);
            }
            ExternalDefinition xExternal = x as ExternalDefinition;
            ExternalDefinition yExternal = y as ExternalDefinition;
            if (xExternal != null && yExternal != null)
            {
                return xExternal.GUID.Equals(yExternal.GUID);
            }
            // A mixed pair (one internal, one shared) is never equal. So is a definition of any
            // other kind, or a null on either side, which makes Equals(null, null) false.
            return false;
        }

        public virtual int GetHashCode(Definition obj)
        {
            InternalDefinition internalDef = obj as InternalDefinition;
            if (internalDef != null)
            {
                // Narrowing the id value to int can let distinct ids share a hash, but equal ids
                // always give equal hashes.
                return (int)NativeModule.ElementIdValue(internalDef.Id);
            }
            ExternalDefinition externalDef = obj as ExternalDefinition;
            if (externalDef != null)
            {
                return externalDef.GUID.GetHashCode();
            }
            return 0;
        }
    }
}

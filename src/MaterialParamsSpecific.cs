/*
 * Adds the structural values of a Revit material to a native property attribute. The value set is
 * chosen from the integer in the material's structural class parameter, and the two entry points
 * read that integer with different tables. ProcessMaterial sends 1, 2, 3 and 6 to the steel,
 * concrete, wood and generic readers. ProcessAsset sends 2, 3, 4 and 5 to generic, steel, concrete
 * and wood. A missing parameter or any other value adds nothing.
 */
namespace NavisWorks23
{
    using Autodesk.Revit.DB;

    internal partial class MaterialParamsSpecific
    {
        // Built-in parameter holding the structural class of the material
        private const BuiltInParameter StructuralClassParameter = BuiltInParameter.PHY_MATERIAL_PARAM_CLASS;

        private Element m_revitMat;
        private unsafe LcNwcPropertyAttribute* m_props;

        /// <summary>
        /// The attribute pointer is only stored, not owned. The caller keeps it alive while the
        /// Process methods run and destroys it afterwards.
        /// </summary>
        public unsafe MaterialParamsSpecific(Element mat, LcNwcPropertyAttribute* pProps)
        {
            m_revitMat = mat;
            m_props = pProps;
        }

        public void ProcessAsset()
        {
            Parameter classParam = m_revitMat.get_Parameter(StructuralClassParameter);
            if (classParam != null)
            {
                switch (classParam.AsInteger())
                {
                    case 2:
                        GetMaterialParamsGeneric();
                        break;
                    case 3:
                        GetMaterialParamsSteel();
                        break;
                    case 4:
                        GetMaterialParamsConcrete();
                        break;
                    case 5:
                        GetMaterialParamsWood();
                        break;
                }
            }
        }

        public void ProcessMaterial()
        {
            Parameter classParam = m_revitMat.get_Parameter(StructuralClassParameter);
            if (classParam != null)
            {
                switch (classParam.AsInteger())
                {
                    case 1:
                        GetMaterialParamsSteel();
                        break;
                    case 2:
                        GetMaterialParamsConcrete();
                        break;
                    case 3:
                        GetMaterialParamsWood();
                        break;
                    case 6:
                        GetMaterialParamsGeneric();
                        break;
                }
            }
        }
    }
}

/*
 * Writes a material's structural values into the property tab m_props. Each class method adds the
 * five common elastic, thermal and weight values, and the steel, concrete and wood methods add
 * their own strength or species values. AddParams reads each built-in parameter from m_revitMat,
 * converts it with NwProperties.ParameterValue, wraps it as writer data and adds it under the
 * parameter's own name.
 */
namespace NavisWorks23
{
    using Autodesk.Revit.DB;

    internal partial class MaterialParamsSpecific
    {
        // Every structural class has elastic and thermal values and a unit weight
        private static readonly BuiltInParameter[] s_common_params =
        {
            BuiltInParameter.PHY_MATERIAL_PARAM_YOUNG_MOD1,
            BuiltInParameter.PHY_MATERIAL_PARAM_POISSON_MOD1,
            BuiltInParameter.PHY_MATERIAL_PARAM_SHEAR_MOD1,
            BuiltInParameter.PHY_MATERIAL_PARAM_EXP_COEFF1,
            BuiltInParameter.PHY_MATERIAL_PARAM_UNIT_WEIGHT
        };

        private void GetMaterialParamsGeneric()
        {
            AddParams(s_common_params);
        }

        private void GetMaterialParamsSteel()
        {
            AddParams(s_common_params);
            AddParams(BuiltInParameter.PHY_MATERIAL_PARAM_MINIMUM_YIELD_STRESS,
                BuiltInParameter.PHY_MATERIAL_PARAM_MINIMUM_TENSILE_STRENGTH);
        }

        private void GetMaterialParamsConcrete()
        {
            AddParams(s_common_params);
            AddParams(BuiltInParameter.PHY_MATERIAL_PARAM_CONCRETE_COMPRESSION);
        }

        private void GetMaterialParamsWood()
        {
            AddParams(s_common_params);
            AddParams(BuiltInParameter.PHY_MATERIAL_PARAM_SPECIES, BuiltInParameter.PHY_MATERIAL_PARAM_BENDING);
        }

        /// <summary>
        /// A parameter the material lacks, or one with no value, is skipped. A material with only
        /// Young modulus, Poisson ratio and unit weight among the common five therefore writes just
        /// those three.
        /// </summary>
        private unsafe void AddParams(params BuiltInParameter[] paramIds)
        {
            foreach (BuiltInParameter paramId in paramIds)
            {
                Parameter param = m_revitMat.get_Parameter(paramId);
                object value = param == null ? null : NwProperties.ParameterValue(param, m_revitMat.Document);
                if (value == null)
                {
                    continue;
                }
                LcNwcData* data = LcNwcData.Create(value);
                // The internal name joins a fixed prefix and the enum name, as in
                // lcldrevit_material_PHY_MATERIAL_PARAM_UNIT_WEIGHT.
                LcNwcPropertyAttribute.AddProperty(m_props, param.Definition.Name, "lcldrevit_material_" + paramId, data);
                // Freed at once, since the writer copies the value and the caller keeps ownership.
                LcNwcData.Destroy(data);
            }
        }
    }
}

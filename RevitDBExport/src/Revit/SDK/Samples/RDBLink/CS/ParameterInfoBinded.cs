/*
 * Adapts a Revit parameter Definition and its ElementBinding to IParameterInfo. Name, group and
 * data type are read from the definition on each access, and the project and type flags come from
 * the runtime types of the definition and binding. The setters for these derived values do
 * nothing, so they change only when Definition or Binding is replaced.
 */
using Autodesk.Revit.DB;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// This class contains the information about a parameter definition, as well as how it is 
    /// bound to the revit document.
    /// </summary>
    public class ParameterInfoBinded : IParameterInfo
    {
        #region Attributes

        private ElementBinding m_binding;
        private Definition m_definition;

        #endregion

        #region Properties

        /// <summary>
        /// Whether the definition is a project (non-shared) definition. Setting has no effect.
        /// </summary>
        public bool ParameterIsProject
        {
            // False when the definition is an ExternalDefinition, that is a shared parameter; any
            // other definition gives true.
            get { return !(m_definition is ExternalDefinition); }
            set { }
        }

        /// <summary>
        /// Whether the parameter is bound to types. Setting has no effect.
        /// </summary>
        public bool ParameterForType
        {
            // True for a TypeBinding; any other binding, such as an instance binding, gives false.
            get { return m_binding is TypeBinding; }
            set { }
        }

        /// <summary>
        /// The parameter name of this ParameterInfoBinded. Setting has no effect.
        /// </summary>
        public string ParameterName
        {
            // Read on each access, so a null Definition makes this throw.
            get { return m_definition.Name; }
            set { }
        }

        /// <summary>
        /// The parameter group of this ParameterInfoBinded. Setting has no effect.
        /// </summary>
        public ForgeTypeId ParameterGroup
        {
            get { return m_definition.GetGroupTypeId(); }
            set { }
        }

        /// <summary>
        /// The parameter data type of this ParameterInfoBinded. Setting has no effect.
        /// </summary>
        public ForgeTypeId ParameterType
        {
            get { return m_definition.GetDataType(); }
            set { }
        }

        /// <summary>
        /// Get or set the category set binded to the definition
        /// </summary>
        public CategorySet Categories
        {
            get { return m_binding.Categories; }
            // Sets the categories on the held binding object itself.
            set{ m_binding.Categories = value; }
        }

        /// <summary>
        /// Gets the definition's ElementBindings.
        /// </summary>
        /// <returns></returns>
        public ElementBinding Binding 
        { 
            get{return m_binding;}
            set{ m_binding = value;}
        }

        /// <summary>
        /// Gets the definition
        /// </summary>
        /// <returns></returns>
        public Definition Definition
        {
            get{ return m_definition; }
            set{ m_definition = value; }
        }
        #endregion Properties

        #region Methods

        /// <summary>
        /// The default constructor of ParameterInfoBinded that has Definition and ElementBindings as parameters.
        /// </summary>
        /// <param name="definition">Definitions of  column.</param>
        /// <param name="binding">Definition's ElementBindings.</param>
        public ParameterInfoBinded(Definition definition, ElementBinding binding)
        {
            m_definition = definition;
            // Neither argument is checked here, but every getter dereferences one of them.
            m_binding = binding;
        }
        #endregion Methods
    }
}

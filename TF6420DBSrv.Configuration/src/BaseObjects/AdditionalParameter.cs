namespace TF6420DBSrv.Configuration.BaseObjects
{
    /// <summary>
    /// Identifies an item descripion for an entry in the <see cref="Table.AdditionalSettings"></see> list (das <see cref="System.Collections.Generic.List{T}"/>).
    /// </summary>
    public struct AdditionalParameter
    {
        /// <summary>
        /// Name of the parameter.
        /// </summary>
        public string ParameterName;
        /// <summary>
        /// Value for that parameter. Use "true" for true and "false" for false.
        /// </summary>
        public string ParameterValue;
        /// <summary>
        /// Creates a parameter with the given name and value.
        /// </summary>
        /// <param name="name">Name of the parameter</param>
        /// <param name="value">Handover the matching value represented as value</param>
        public AdditionalParameter(string name, string value)
        {
            // As a struct, a copy read from the list is independent; changing its fields leaves
            // the list entry as it was. default(AdditionalParameter) has both fields null.
            ParameterName = name;
            ParameterValue = value;
        }
    }
}

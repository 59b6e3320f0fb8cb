/*
 * Plain data holders for SQL command building: a named parameter with a numeric type id and a
 * value, and a condition with a comparison operator that can carry nested conditions.
 */
namespace TF6420DBSrv.DBTypeDefinition
{
    public class SQLCommandParameter
    {
        public SQLCommandParameter(string name, int type, object value)
        {
            Name = name;
            TypeID = type;
            Value = value;
        }

        /// <summary>
        /// Runs the three-argument constructor first, then records the length; with the shorter
        /// constructor ValueLength stays 0.
        /// </summary>
        public SQLCommandParameter(string name, int type, object value, int len) : this(name, type, value)
        {
            ValueLength = len;
        }

        public string Name {get; set;}
        public int TypeID { get; set; }
        public object Value { get; set; }
        public int ValueLength { get; set; }
    }


    public class SQLConditionParameter
    {
        public enum ConditionOperator
		{
			GT, 
			LT, 
			EQ, 
			LE, 
			GE, 
			Like,
		}

		public SQLConditionParameter(string name, int type, object value, ConditionOperator condition)
        {
            Name = name;
            TypeID = type;
            Value = value;
            Operator = condition;
            // The nested list starts empty and the property is get-only, so callers add
            // sub-conditions to it but cannot replace it or set it to null.
            SQLConditions = new System.Collections.Generic.List<SQLConditionParameter>();
        }

        public string Name { get; set; }
        public int TypeID { get; set; }
        public object Value { get; set; }
        public ConditionOperator Operator { get; set; }
        public System.Collections.Generic.List<SQLConditionParameter> SQLConditions { get; }
    }
}

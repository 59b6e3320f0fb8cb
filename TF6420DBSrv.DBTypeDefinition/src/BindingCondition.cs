/*
 * A list of binding actions guarded by one test. The test's kind (equals, contains, starts with
 * and so on) and its compared value are set once at construction.
 */
using System.Collections.Generic;

namespace TF6420DBSrv.DBTypeDefinition
{
    public class BindingCondition : List<BindingAction>
    {
        public BindingCondition(ConnStringScriptConditionType type, string condition)
        {
            ConditionType = type;
            ConditionValue = condition;
        }

        public ConnStringScriptConditionType ConditionType { get; private set; }
        public string ConditionValue { get; private set; }
    }
}

/*
 * Ties the connection string entry named by BindingEntry to the conditions checked when the
 * binding fires; EntryChange is the only binding type. Conditions starts empty and can be filled
 * but not replaced.
 */
using System;
using System.Collections.Generic;

namespace TF6420DBSrv.DBTypeDefinition
{
    public class ConnStrEntryBinding
    {
        public ConnStrEntryBinding(ConnStringScriptBindingType type, string entry)
        {
            Type = type;
            BindingEntry = entry;
            Conditions = new List<BindingCondition>();
        }


        public ConnStringScriptBindingType Type { get; private set; }
        public string BindingEntry { get; private set; }

        public List<BindingCondition> Conditions { get; private set; }
    }
}

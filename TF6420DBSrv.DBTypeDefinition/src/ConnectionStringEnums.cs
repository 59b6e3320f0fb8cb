/*
 * Enumerations for connection strings: how the string is built, the kind of each entry, and the
 * binding and condition types used by ConnStrEntryBinding and BindingCondition. Members take
 * implicit values from 0 (Password is 2, Comment is 10), so reordering changes their numbers.
 */
using System.Collections.Generic;

namespace TF6420DBSrv.DBTypeDefinition
{
    public enum ConnStrBuildType
    {
        Standard,
        Formated,
        Conditional
    }

    public enum ConnStringEntryType
    {
        Invisible,
        Standard,
        Password,
        Driver_OleDB,
        Driver_Odbc,
        Browsable,
        Checked,
        List,
        Additional,
        Additional_Pwd,
        Comment,
        Browsable_File,
        Browsable_Folder
    }

    public enum ConnStringScriptBindingType
    {
        EntryChange
    }

    public enum ConnStringScriptConditionType
    {
        Equals,
        NotEquals,
        Contains,
        NotContains,
        EndsWith,
        StartsWith
    }
}

/*
 * Adapts the base SQL command builder for the XML target by overriding three members. Date strings
 * come from the base unchanged, SELECT commands are built without passing on the caller's row
 * limit, and the syntax items are all empty strings except the format "{0}".
 */
using System;

using TF6420DBSrv.DBTypeDefinition;



namespace TF6420DBSrv.DBTypeExtension.XML
{
    public class SQLCommandBuilder_XML : SQLCommandBuilder
    {
        public override string GetDateTimeString(DateTime dt)
        {
            return base.GetDateTimeString(dt);
        }




        public override ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns = null, string condition = null, string orderBy = null, string orderType = null, int maxRowCount = -1)
        {
            // Whatever maxRowCount the caller gives, -1 (the parameter's own default) is handed to
            // the base, so a row limit asked of this builder never reaches the command.
            return base.CreateCommand_SELECT(nameSpace, table, columns, condition, orderBy, orderType, -1);
        }




        public override SQLCmdSyntaxItems GetSyntaxItems()
        {
            return new SQLCmdSyntaxItems("", "", "", "{0}");
        }



    }
}

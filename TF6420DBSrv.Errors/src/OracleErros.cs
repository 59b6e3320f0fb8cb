namespace TF6420DBSrv.Errors
{
    /// <summary>
    /// Translates native Oracle error numbers (ORA-nnnnn) into the database error numbering of
    /// ErrorConverter; an unrecognised number gives 67.
    /// </summary>
    public class OracleErros
    {
        public OracleErros()
        {
        }

        public static ushort Oracle_TO_DBErrCode(int number)
        {
            switch (number)
            {
                case 1:     // unique constraint violated
                case 1400:  // cannot insert NULL
                    return 44;
                case 60:    // deadlock
                    return 56;
                case 900:   // invalid SQL statement
                case 933:
                case 936:
                    return 59;
                case 904:   // invalid identifier
                    return 65;
                case 942:   // table or view does not exist
                    return 61;
                case 955:   // name is already used
                    return 60;
                case 1017:  // invalid username/password
                    return 50;
                case 12514: // listener does not know the service
                case 12541: // no listener
                case 12545: // target host does not exist
                    return 28;
                default:
                    return 67;
            }
        }
    }
}

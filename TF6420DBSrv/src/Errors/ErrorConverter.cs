/*
 * Converts error reports from internal code, from ADS and from the database back ends into HRESULT
 * values that share one numbering of database error codes. Callers use the three public static
 * factories. DBError_TO_HRESULT reads the database type to pick which field of ErrorStrc to use,
 * either the native ErrCode or the SQLSTATE string, and passes it to one private lookup table.
 * Every table maps into the same small numbers, which the inline labels of the SQLSTATE table name
 * most clearly. No fields are kept, so the methods share no state and need no call order.
 */
using System;

using TF6420DBSrv.Configuration.BaseObjects;

using TwinCAT.Ads;

namespace TF6420DBSrv.Errors {
    /// <summary>
    /// Helper als Klasse für Typumwandlungen der Fehlercodesstrucktur.
    /// </summary>
    public class ErrorConverter {       
        /// <summary>
        /// Wandelt einen internen Fehlercode in die interne HRESULT Struktur um
        /// </summary>
        /// <param name="errCode">Eigener Fehlercode</param>
        /// <returns>Fehlercodestruktur</returns>
        public static HRESULT InternalError_TO_HRESULT(UInt16 errCode) {
            // Every HRESULT built in this class passes true as the second constructor argument, so
            // only the facility and the 16-bit code vary. Internal codes arrive as UInt16 already
            // and are stored without any conversion.
            return new HRESULT(HRESULT.E_Facility.eTcDBSrv_Internal, true, errCode);
        }
        /// <summary>
        /// The int is narrowed to UInt16 with a plain cast, so in the default unchecked context
        /// only the low 16 bits survive. For example, 0x10001 becomes 1 and -1 becomes 65535.
        /// </summary>
        public static HRESULT ADSError_TO_HRESULT(int errCode) {
            return new HRESULT(HRESULT.E_Facility.eTcDBSrv_ADSDev, true, (UInt16)errCode);
        }

        /// <summary>
        /// Always uses the DB facility and varies only the code. The database type decides whether
        /// ErrCode or SQLState is read, so callers must fill the field that their type's branch
        /// uses. A type not listed in the switch falls through to code 67, the value the SQLSTATE
        /// table labels GENERAL_ERROR. The private tables, by contrast, return 255 for a value they
        /// do not recognize, and this method passes that 255 through unchanged.
        /// </summary>
        public static HRESULT DBError_TO_HRESULT(E_DatabaseType eDBType, ErrorStrc errStrc) {
            switch (eDBType) {
                // Only the native ErrCode is used for this type, and SQLState is ignored.
                case E_DatabaseType.MS_Compact_Server:
                    return new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, MSCompact_TO_DBErrCode(errStrc.ErrCode));
                // These five types share one path because each reports a SQLSTATE string. Their
                // native ErrCode is never consulted, so a state outside both SQLSTATE stages
                // yields 255.
                case E_DatabaseType.MS_Server:
                case E_DatabaseType.AzureSQL:
                case E_DatabaseType.Database_Odbc:
                case E_DatabaseType.ODBC_PostgreSQL:
                case E_DatabaseType.NpgSql_Postgres:
                    return new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, SQLSTATE_TO_DBErrCode(errStrc.SQLState));
                // Tries SQLSTATE first and uses the native number only when the state was not
                // recognized. For example, SQLState "XX999" has five characters but no listed
                // class prefix, so it gives 255. With ErrCode 208 the fallback then yields 61. If
                // both lookups fail, 255 is returned.
                case E_DatabaseType.MS_Access:
                    UInt16 errorCode = SQLSTATE_TO_DBErrCode(errStrc.SQLState);
                    if (errorCode == 255) {
                        errorCode = SQLNumber_TO_DBErrorCode(errStrc.ErrCode);
                    }
                    return new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, errorCode);

                // The ASCII and XML branches each use their own short native-number table. Both
                // can return 255.
                case E_DatabaseType.ASCII:
                    return new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, ASCIIError_TO_DBErrCode(errStrc.ErrCode));
                case E_DatabaseType.XML:
                    return new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, XMLError_TO_DBErrCode(errStrc.ErrCode));
                // Both Oracle access types read ErrCode and delegate to the shared OracleErros
                // table.
                case E_DatabaseType.OCI_Oracle:
                case E_DatabaseType.ODP_Oracle:
                    return new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, OracleErros.Oracle_TO_DBErrCode(errStrc.ErrCode));
                // MySQL goes only by its native error number. Its table returns 67 rather than 255
                // for unknown numbers, so this branch never yields 255.
                case E_DatabaseType.NET_MySQL:
                    return new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, MySQL_Number_TO_DBErrCode(errStrc.ErrCode));
                // SQLite result codes come in ErrCode. Non-error results such as 100 and 101 map
                // to 0, so they still produce an HRESULT, carrying code 0.
                case E_DatabaseType.SQLite:
                    return new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, SQLiteErrCode_TO_DBErrCode(errStrc.ErrCode));
            }
            //Unerkannter Fehler
            return new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, (UInt16)67);
        }

        /// <summary>
        /// Maps MySQL native error numbers onto the shared codes by exact match only, with no
        /// ranges. Most syntax, definition and permission numbers collapse onto 59, the code the
        /// SQLSTATE table labels SYNTAX_ERROR_OR_ACCESS_VIOLATION. The order of the case labels
        /// does not matter, and C# rejects duplicate labels, so each number has exactly one target.
        /// Unknown numbers give 67 instead of the 255 the other tables use.
        /// </summary>
        private static UInt16 MySQL_Number_TO_DBErrCode(int number) {
            switch (number) {
                // 68 is the code the SQLSTATE table gives HY001, MEMORY_ALLOCATION_FAILURE.
                case 1037:
                case 1038:
                    return 68;
                case 1040:
                    return 26;
                case 1042:
                case 1043:
                case 1047:
                case 1053:
                    return 28;
                case 1044:
                    return 59;
                // 50 matches SQLSTATE 28000, INVALID_AUTORIZATION_SPEC, which 1698 and 1701 also
                // reach.
                case 1045:
                    return 50;
                case 1046:
                    return 53;
                case 1048:
                    return 44;
                case 1049:
                    return 59;
                case 1050:
                    return 60;
                case 1051:
                    return 61;
                case 1052:
                    return 44;
                case 1054:
                    return 65;
                case 1055:
                case 1056:
                case 1057:
                case 1059:
                case 1061:
                    return 59;
                case 1058:
                    return 30;
                case 1060:
                    return 64;
                // 44 is the code for SQLSTATE 23000 and for the whole "23" class, so several MySQL
                // numbers share it.
                case 1062:
                    return 44;
                case 1063:
                case 1064:
                case 1065:
                case 1066:
                case 1067:
                case 1068:
                case 1069:
                case 1070:
                case 1071:
                case 1072:
                case 1073:
                case 1074:
                case 1075:
                    return 59;
                case 1080:
                case 1081:
                    return 28;
                case 1082:
                    return 63;
                case 1083:
                case 1084:
                case 1090:
                case 1091:
                case 1101:
                case 1102:
                case 1103:
                case 1104:
                case 1106:
                case 1107:
                    return 59;
                case 1109:
                    return 61;
                case 1110:
                case 1112:
                case 1113:
                case 1115:
                case 1118:
                case 1120:
                case 1121:
                case 1131:
                case 1132:
                case 1133:
                    return 59;
                case 1136:
                    return 30;
                case 1138:
                    return 123;
                case 1139:
                case 1140:
                case 1141:
                case 1142:
                case 1143:
                case 1144:
                case 1145:
                case 1147:
                case 1148:
                case 1149:
                    return 59;
                // 61 is the code the SQLSTATE table gives 42S02, BASE_TABLE_OR_VIEW_NOT_FOUND. For
                // example, 1146 arrives at 61 here.
                case 1146:
                    return 61;
                case 1152:
                case 1153:
                case 1154:
                case 1155:
                case 1156:
                case 1157:
                case 1158:
                case 1159:
                case 1160:
                case 1161:
                    return 28;
                case 1162:
                case 1163:
                case 1164:
                case 1166:
                case 1167:
                case 1170:
                case 1171:
                case 1172:
                case 1173:
                case 1176:
                case 1177:
                case 1178:
                    return 59;
                case 1169:
                    return 44;
                case 1179:
                    return 46;
                case 1184:
                case 1189:
                case 1190:
                    return 28;
                case 1203:
                    return 59;
                case 1207:
                    return 46;
                case 1211:
                    return 59;
                // 56 matches SQLSTATE 40001, SERIALIZABLE_TRANSATION_FAILED.
                case 1213:
                    return 56;
                case 1216:
                case 1217:
                    return 44;
                case 1218:
                    return 28;
                case 1222:
                    return 29;
                case 1226:
                case 1227:
                case 1230:
                case 1231:
                case 1232:
                case 1234:
                case 1235:
                case 1239:
                    return 59;
                case 1241:
                case 1242:
                    return 29;
                case 1247:
                    return 65;
                case 1249:
                    return 1;
                case 1248:
                case 1250:
                case 1252:
                case 1253:
                    return 59;
                case 1251:
                    return 26;
                case 1261:
                case 1262:
                case 1265:
                    return 1;
                case 1263:
                    return 123;
                case 1264:
                    return 35;
                case 1280:
                case 1281:
                case 1286:
                    return 59;
                case 1292:
                    return 36;
                case 1303:
                    return 124;
                case 1304:
                case 1305:
                case 1308:
                case 1309:
                case 1310:
                    return 59;
                case 1311:
                    return 1;
                case 1313:
                case 1315:
                case 1316:
                case 1318:
                case 1319:
                case 1320:
                case 1322:
                case 1323:
                case 1324:
                    return 59;
                case 1325:
                case 1326:
                    return 45;
                case 1327:
                    return 59;
                case 1330:
                case 1331:
                case 1332:
                case 1333:
                    return 59;
                case 1337:
                case 1338:
                    return 59;
                case 1365:
                    return 38;
                case 1367:
                    return 36;
                case 1370:
                case 1403:
                    return 59;
                case 1406:
                    return 33;
                case 1407:
                case 1410:
                case 1413:
                case 1414:
                    return 59;
                case 1416:
                    return 35;
                case 1425:
                case 1426:
                case 1427:
                case 1437:
                case 1439:
                    return 59;
                case 1441:
                    return 37;
                case 1451:
                case 1452:
                    return 44;
                case 1453:
                case 1458:
                case 1460:
                case 1461:
                case 1463:
                    return 59;
                case 1557:
                    return 44;
                case 1582:
                case 1583:
                case 1584:
                    return 59;
                case 1586:
                    return 44;
                case 1630:
                case 1641:
                    return 59;
                case 1642:
                    return 1;
                case 1687:
                    return 59;
                case 1690:
                    return 35;
                case 1698:
                    return 50;
                case 1701:
                    return 50;
                case 1761:
                case 1762:
                    return 44;
                // Any number not listed, including 0 and negative values, ends here.
                default:
                    //Unerkannter Fehler
                    return 67;
            }
        }

        /// <summary>
        /// Resolves a SQLSTATE in two stages. An exact ordinal, case-sensitive match against the
        /// full table comes first. Failing that, a five-character state is matched by its
        /// two-character class. For example, "HY000" matches exactly and gives 67, while "42S99"
        /// has no exact entry and falls back to class "42", giving 59. Lower-case input such as
        /// "hy000" fails both stages and returns 255. The caller must pass a non-null string,
        /// because the class stage reads Length.
        /// </summary>
        private static UInt16 SQLSTATE_TO_DBErrCode(string sSQLState) {
            //Hauptprüfung
            switch (sSQLState) {
                // The exact codes mostly rise along with the states. Gaps such as 15, 22, 29, 32
                // and 55 are left for class-level results, which only the prefix stage returns.
                case "01000"/*DB_WARNING*/:
                    return 1;
                case "01001"/*CURSOR_OPERATION_CONFLICT*/:
                    return 2;
                case "01002"/*DISCONNECT_ERROR*/:
                    return 3;
                case "01003"/*NULL_VALUE_ELIMINATED_IN_SET_FUNCTION*/:
                    return 4;
                case "01004"/*STRING_DATA_RIGHT_TRUNCATION*/:
                    return 5;
                case "01006"/*PRIVILEGE_NOT_REVOKED*/:
                    return 6;
                case "01007"/*PRIVILEGE_NOT_GRANTED*/:
                    return 7;
                case "01S00"/*INVALID_CONNECTION_STRING_ATTRIBUTE*/:
                    return 8;
                case "01S01"/*ERROR_IN_ROW*/:
                    return 9;
                case "01S02"/*OPTION_VALUE_CHANGED*/:
                    return 10;
                case "01S06"/*ATTEMPT_TO_FETCH_BEFORE_THE_RESULT_SET_RETURNED_THE_FIRST_ROWSET*/:
                    return 11;
                case "01S07"/*FRACTIONAL_TRUNCATION*/:
                    return 12;
                // These two states have no inline label but still get their own codes, 13 and 14.
                case "01S08":
                    return 13;
                case "01S09":
                    return 14;
                case "07001"/*WRONG_NUMBER_OF_PARAMETERS*/:
                    return 16;
                case "07002"/*COUNT_FIELD_INCORRECT*/:
                    return 17;
                case "07005"/*PREPARED_STATEMENT_NOT_A_CURSOR*/:
                    return 18;
                case "07006"/*RESTRICTED_DATA_TYPE_ATTRIBUTE_VIOLATION*/:
                    return 19;
                case "07009"/*INVALID_DESCRIPTOR_INDEX*/:
                    return 20;
                case "07S01"/*INVALID_USE_OF_DEFAULT_PARAMETER*/:
                    return 21;
                case "08001"/*UNABLE_TO_CONNECT*/:
                    return 23;
                case "08002"/*CONNECTION_IN_USE*/:
                    return 24;
                case "08003"/*CONNECTION_NOT_OPEN*/:
                    return 25;
                case "08004"/*SERVER_REJECTED_CONNECTION*/:
                    return 26;
                case "08007"/*CONNECTION_FAILURE_IN_TRANSACTION*/:
                    return 27;
                case "08S01"/*LINK_FAILURE*/:
                    return 28;
                case "21S01"/*INSERT_VALUE_LIST_MISMATCH*/:
                    return 30;
                case "21S02"/*DEGRADED_COLUMN_LIST*/:
                    return 31;
                case "22001"/*STRING_RIGHT_TRUNCATION*/:
                    return 33;
                case "22002"/*INDICATOR_VARIABLE_REQUIRED_BUT_NOT_SUPPLIED*/:
                    return 34;
                case "22003"/*NUMERIC_VALUE_OUT_OF_RANGE*/:
                    return 35;
                case "22007"/*INVALID_DATETIME_FORMAT*/:
                    return 36;
                case "22008"/*DATETIME_FIELD_OVERFLOW*/:
                    return 37;
                case "22012"/*DIVISION_BY_ZERO*/:
                    return 38;
                case "22015"/*INTERVAL_FIELD_OVERFLOW*/:
                    return 39;
                case "22018"/*INVALID_CHARACTER_VALUE_FOR_CAST_SPECIFICATION*/:
                    return 40;
                case "22019"/*INVALID_ESCAPE_CHARACTER*/:
                    return 41;
                case "22025"/*INVALID_ESCAPE_SEQUENCE*/:
                    return 42;
                case "22026"/*STRING_DATA_LENGTH_MISSING*/:
                    return 43;
                // "23000" maps to the same 44 as the "23" class fallback, so every state in that
                // class yields 44.
                case "23000":
                    return 44;
                case "24000"/*INVALID_CURSOR_STATE*/:
                    return 45;
                case "25000"/*INVALID_TRANSACTION_STATE*/:
                    return 46;
                case "25S01"/*TRANSACTION_STATE_UNKNOWN*/:
                    return 47;
                case "25S02"/*TRANSACTION_IS_STILL_ACTIVE*/:
                    return 48;
                case "25S03"/*TRANSACTION_IS_ROLLING_BACK*/:
                    return 49;
                case "28000"/*INVALID_AUTORIZATION_SPEC*/:
                    return 50;
                case "34000"/*INVALID_CURSOR_NAME*/:
                    return 51;
                case "3C000"/*DUPLICATE_CURSOR_NAME*/:
                    return 52;
                case "3D000"/*INVALID_CATALOG_NAME*/:
                    return 53;
                case "3F000"/*INVALID_SCHEMA_NAME*/:
                    return 54;
                case "40001"/*SERIALIZABLE_TRANSATION_FAILED*/:
                    return 56;
                case "40002"/*INTEGRITY_CONSTRAINT_VIOLATION*/:
                    return 57;
                case "40003"/*STATEMENT_COMPLETION_UNKNOWN*/:
                    return 58;
                case "42000"/*SYNTAX_ERROR_OR_ACCESS_VIOLATION*/:
                    return 59;
                case "42S01"/*BASE_TABLE_OR_VIEW_ALREADY_EXISTS*/:
                    return 60;
                case "42S02"/*BASE_TABLE_OR_VIEW_NOT_FOUND*/:
                    return 61;
                case "42S11"/*INDEX_ALREADY_EXISTS*/:
                    return 62;
                case "42S12"/*INDEX_NOT_FOUND*/:
                    return 63;
                case "42S21"/*COLUMN_ALREADY_EXISTS*/:
                    return 64;
                case "42S22"/*COLUMN_NOT_FOUND*/:
                    return 65;
                case "44000"/*WITH_CHECK_OPTION_VIOLATION*/:
                    return 66;
                case "HY000"/*GENERAL_ERROR*/:
                    return 67;
                case "HY001"/*MEMORY_ALLOCATION_FAILURE*/:
                    return 68;
                case "HY003"/*INVALID_APPLICATION_BUFFER_TYPE*/:
                    return 69;
                case "HY004"/*INVALID_SQL_DATA_TYPE*/:
                    return 70;
                case "HY007"/*ASSOCIATED_STATEMENT_IS_NOT_PREPARED*/:
                    return 71;
                case "HY008"/*OPERATION_CANCELED*/:
                    return 72;
                case "HY009"/*INVALID_USE_OF_NULL_POINTER*/:
                    return 73;
                case "HY010"/*FUNCTION_SEQUENCE_ERROR*/:
                    return 74;
                case "HY011"/*ATTRIBUTE_CANNOT_BE_SET_NOW*/:
                    return 75;
                case "HY012"/*INVALID_TRANSATION_OPERATION_CODE*/:
                    return 76;
                case "HY013"/*MEMORY_MANAGEMENT_ERROR*/:
                    return 77;
                case "HY014"/*LIMIT_ON_NUMBER_OF_HANDLES_EXCEEDED*/:
                    return 78;
                case "HY015"/*NO_CURSORNAME_AVAILABLE*/:
                    return 79;
                case "HY016"/*CANNOT_MODIFY_STATEMENT_ATTRIBUTE*/:
                    return 80;
                case "HY017"/*INVALID_USE_OF_AUTOMATIC_PARAMETER*/:
                    return 81;
                case "HY018"/*SERVER_DECLINED_REQUEST*/:
                    return 82;
                case "HY019"/*NONCHARACTER_NUMERIC_CONVERTION*/:
                    return 83;
                case "HY020"/*INVALID_INTERVAL_VALUE*/:
                    return 84;
                case "HY021"/*INVALID_ACCURACY_VALUE*/:
                    return 85;
                case "HY024"/*INVALID_ATTRIBUTE_VALUE*/:
                    return 86;
                case "HY090"/*INVALID_STRING_OR_BUFFER_LENGTH*/:
                    return 87;
                case "HY091"/*INVALID_DESCRIPTOR_FILED_IDENTIFICATOR*/:
                    return 88;
                case "HY092"/*INVALID_ATTRIBUTE_OPTION_IDENTIFIER*/:
                    return 89;
                case "HY095":
                    return 90;
                case "HY096":
                    return 91;
                case "HY097":
                    return 92;
                case "HY098":
                    return 93;
                case "HY099":
                    return 94;
                case "HY100":
                    return 95;
                case "HY101":
                    return 96;
                case "HY103"/*INVALID_RETRIEVAL_CODE*/:
                    return 97;
                case "HY104"/*INVALID_PRECISION_VALUE*/:
                    return 98;
                case "HY105"/*INVALID_PARAMETER_TYPE*/:
                    return 99;
                case "HY106"/*FETCH_TYPE_OUT_OF_RANGE*/:
                    return 100;
                case "HY107"/*ROW_VALUE_OUT_OF_RANGE*/:
                    return 101;
                case "HY109"/*INVALID_CURSOR_POSITION*/:
                    return 102;
                case "HY110"/*INVALID_DRIVER_COMPLETION*/:
                    return 103;
                case "HY111"/*INVALID_BOOKMARK_VALUE*/:
                    return 104;
                case "HYC00":
                    return 105;
                case "HYT00"/*TIMEOUT_EXPIRED*/:
                    return 106;
                case "HYT01"/*CONNECTION_TIMEOUT_EXPIRED*/:
                    return 107;
                //ODBC CLI                    
                case "IM001"/*FUNCTION_NOT_SUPPORTED*/:
                    // The IM states map onto the consecutive codes 108 to 122, so their order here
                    // fixes the numbering.
                    return 108;
                case "IM002"/*DSN_NOT_FOUND*/:
                    return 109;
                case "IM003":
                    return 110;
                case "IM004":
                    return 111;
                case "IM005":
                    return 112;
                case "IM006":
                    return 113;
                case "IM007":
                    return 114;
                case "IM008":
                    return 115;
                case "IM009":
                    return 116;
                case "IM010":
                    return 117;
                case "IM011":
                    return 118;
                case "IM012":
                    return 119;
                case "IM013":
                    return 120;
                case "IM014":
                    return 121;
                case "IM015":
                    return 122;
                // Breaking out of the switch, rather than returning, lets unmatched states reach
                // the class-prefix stage below.
                default:
                    break;
            }
            //Gibt weitere allgemeine ODBC Fehlercodes
            if (sSQLState.Length == 5) {
                // The class stage runs only for exactly five characters, so Substring(0, 2) cannot
                // run past the end. A four-character state such as "4200" skips this stage and
                // returns 255.
                switch (sSQLState.Substring(0, 2)) {
                    case "01":
                        return 1;
                    case "07":
                        return 15;
                    case "08":
                        return 22;
                    case "21":
                        return 29;
                    case "22":
                        return 32;
                    case "23":
                        return 44;
                    case "24":
                        return 45;
                    case "25":
                        return 46;
                    case "28":
                        return 50;
                    case "34":
                        return 51;
                    case "3C":
                        return 52;
                    case "3D":
                        return 53;
                    case "3F":
                        return 54;
                    case "40":
                        return 55;
                    case "42":
                        return 59;
                    case"44":
                        return 66;
                    // The "HY" class gives 67, the same value as "HY000", so any unlisted HY state
                    // reads as GENERAL_ERROR.
                    case "HY":
                        return 67;
                    default:
                        break;
                }
            }
            //Unerkannter Fehler
            return 255;
        }

        /// <summary>
        /// Only native codes 1 to 3 are known, and everything else gives 255. Code 200 lies outside
        /// the SQLSTATE numbering; the XML table and SQLite's NOTFOUND case also use it.
        /// </summary>
        private static UInt16 ASCIIError_TO_DBErrCode(int errCode) {
            switch (errCode) {
                case 1:
                    return 200;
                case 2:
                    return 59;
                case 3:
                    return 61;
                default:
                    return 255;
            }
        }

        /// <summary>
        /// Native codes 1 to 10 map onto shared codes, and others give 255. For example, 6 gives
        /// 17, which the SQLSTATE table labels COUNT_FIELD_INCORRECT, and 7 gives 101, labelled
        /// ROW_VALUE_OUT_OF_RANGE.
        /// </summary>
        private static UInt16 XMLError_TO_DBErrCode(int errCode) {
            switch (errCode) {
                case 1:
                    return 200;
                case 2:
                    return 25;
                case 3:
                    return 61;
                case 4:
                case 5:
                    return 59;
                case 6:
                    return 17;
                case 7:
                    return 101;
                case 8:
                    return 59;
                case 9:
                    return 53;
                case 10:
                    return 61;
                default:
                    return 255;
            }
        }

        //https://www.sqlite.org/rescode.html
        private static UInt16 SQLiteErrCode_TO_DBErrCode(int errCode) {
            // Covers the primary result codes 1 to 28, plus 100 and 101, by exact match. Only a
            // few extended codes are listed. An extended code missing from the list is not reduced
            // to its primary code and returns 255. Results 16, 100 and 101 give 0 instead of an
            // error code.
            switch (errCode) {
                //https://www.sqlite.org/rescode.html#error
                case 1:
                    return 59; //SQLITE_ERROR
                case 2:
                    return 67; //SQLITE_INTERNAL                
                case 3:
                    return 59; //SQLITE_PERM                
                case 4:
                    return 72; //SQLITE_ABORT
                case 5:
                    return 106;  //SQLITE_BUSY;
                case 6:
                    return 59; //SQLITE_LOCKED;                
                case 7:
                    return 77; //SQLITE_NOMEM;                
                case 8:
                    return 59; //SQLITE_READONLY;                
                case 9:
                    return 72; //SQLITE_INTERRUPT;                
                case 10:
                    return 56; //SQLITE_IOERR;                
                case 11:
                    return 122; //SQLITE_CORRUPT;
                case 12:
                    return 200; //SQLITE_NOTFOUND;
                case 13:
                    return 68; //SQLITE_FULL;
                case 14:
                    return 23; //SQLITE_CANTOPEN;
                case 15:
                    return 120; //SQLITE_PROTOCOL;
                case 16:
                    return 0; //SQLITE_EMPTY;
                case 17:
                    return 59; //SQLITE_SCHEMA;
                case 18:
                    return 35; //SQLITE_TOOBIG;
                case 19:
                    return 57; //SQLITE_CONSTRAINT;
                case 20:
                    return 70; //SQLITE_MISMATCH;
                case 21:
                    return 67; //SQLITE_MISUSE;
                case 22:
                    return 108; //SQLITE_NOLFS;
                case 23:
                    return 50; //SQLITE_AUTH;
                case 24:
                    return 70; //SQLITE_FORMAT;
                case 25:
                    return 99; //SQLITE_RANGE;
                case 26:
                    return 122; //SQLITE_NOTADB;
                case 27:
                    return 1; //SQLITE_NOTICE;
                case 28:
                    return 1; //SQLITE_WARNING;
                // 100 and 101 are progress results rather than failures, which is why they share 0
                // with SQLITE_EMPTY.
                case 100:
                    return 0; //SQLITE_ROW;
                case 101:
                    return 0; //SQLITE_DONE;
                //https://www.sqlite.org/rescode.html#extrc
                case 516:
                    // The extended codes are matched by their full value. For example, 516 gives
                    // 55, which the SQLSTATE path reaches only through the "40" class fallback.
                    return 55;
                case 517:
                    return 24;
                case 520:
                    return 24;
                case 522:
                    return 87;
                case 531:
                    return 49;
                case 539:
                    return 49;
                case 776:
                    return 59;
                default:
                    break;
            }
            //Unerkannter Fehler
            return 255;
        }

        /// <summary>
        /// Maps native MS Compact error numbers, listed between 25500 and 26307, by exact match.
        /// Most collapse onto 59 or 67, with a few specific targets. For example, 25622 and 26100
        /// give 61 and 25538 gives 23. A number not listed, including one inside the covered span
        /// such as 25504, returns 255.
        /// </summary>
        private static UInt16 MSCompact_TO_DBErrCode(int errCode) {
            switch (errCode) {
                case 25500:
                case 25501:
                    return 59;
                case 25502:
                    return 67;
                case 25503:
                    return 65;
                case 25505:
                case 25506:
                case 25507:
                    return 67;
                case 25508:
                case 25509:
                    return 67;
                case 25510:
                case 25511:
                case 25512:
                    return 67;
                case 25513:
                    return 123;
                case 25514:
                case 25515:
                case 25516:
                case 25517:
                case 25518:
                case 25519:
                case 25520:
                case 25521:
                    return 67;
                case 25522:
                    return 60;
                case 25523:
                    return 64;
                case 25524:
                case 25525:
                case 25526:
                case 25527:
                    return 59;
                case 25530:
                    return 64;
                case 25531:
                    return 65;
                case 25532:
                case 25533:
                case 25534:
                case 25536:
                case 25537:
                    return 59;
                case 25538:
                    return 23;
                case 25539:
                case 25540:
                case 25541:
                case 25542:
                case 25543:
                case 25544:
                case 25545:
                case 25546:
                case 25547:
                case 25548:
                case 25549:
                case 25550:
                case 25551:
                case 25552:
                case 25553:
                case 25554:
                case 25555:
                case 25556:
                    return 59;
                case 25557:
                case 25558:
                case 25559:
                case 25560:
                case 25561:
                    return 67;
                case 25562:
                    return 67;
                case 25563:
                    return 67;
                case 25565:
                case 25567:
                case 25568:
                case 25569:
                    return 67;
                case 25571:
                case 25572:
                case 25573:
                case 25574:
                case 25575:
                case 25576:
                    return 67;
                case 25577:
                case 25578:
                    return 67;
                case 25579:
                case 25580:
                    return 67;
                case 25582:
                    return 123;
                case 25584:
                    return 67;
                case 25585:
                case 25586:
                    return 67;
                case 25587:
                    return 67;
                case 25588:
                case 25589:
                    return 67;
                case 25590:
                    // 25590 is the only entry mapping to 2, the SQLSTATE table's
                    // CURSOR_OPERATION_CONFLICT.
                    return 2;
                case 25591:
                    return 59;
                case 25592:
                case 25593:
                case 25594:
                case 25595:
                case 25596:
                case 25597:
                    return 59;
                case 25599:
                case 25600:
                case 25601:
                case 25602:
                case 25603:
                case 25604:
                case 25605:
                case 25606:
                case 25607:
                case 25608:
                case 25609:
                case 25610:
                case 25611:
                case 25612:
                case 25613:
                case 25614:
                case 25615:
                case 25616:
                case 25617:
                case 25618:
                case 25619:
                case 25620:
                case 25621:
                    return 59;
                case 25622:
                    return 61;
                case 25623:
                case 25624:
                case 25625:
                case 25626:
                case 25628:
                case 25629:
                case 25630:
                case 25632:
                case 25633:
                case 25634:
                case 25635:
                case 25636:
                case 25900:
                case 25901:
                case 25902:
                case 25903:
                case 25904:
                case 25905:
                case 25906:
                case 25907:
                case 25909:
                case 25910:
                case 25911:
                case 25912:
                case 25913:
                case 25914:
                case 25916:
                case 25917:
                case 25918:
                case 25920:
                case 25921:
                case 25922:
                case 25923:
                case 25924:
                case 25925:
                case 25926:
                case 25927:
                case 25928:
                case 25929:
                case 25930:
                case 25931:
                case 25932:
                case 25933:
                case 25935:
                case 25937:
                case 25938:
                case 25939:
                case 25940:
                case 25941:
                case 25942:
                case 25943:
                case 25944:
                case 25945:
                case 25946:
                case 25947:
                case 25948:
                case 25949:
                case 25950:
                case 25951:
                case 25953:
                case 25954:
                case 25955:
                case 25956:
                case 25957:
                    return 59;
                case 26100:
                    return 61;
                case 26302:
                case 26303:
                case 26305:
                case 26306:
                    return 67;
                case 26307:
                    return 59;
                default:
                    //Unerkannter Fehler
                    return 255;
            }
        }

        /// <summary>
        /// Used only by the MS_Access branch, and only after the SQLSTATE lookup has returned 255.
        /// It holds a handful of native numbers. For example, 207 gives 65, labelled
        /// COLUMN_NOT_FOUND, and 2714 gives 60, labelled BASE_TABLE_OR_VIEW_ALREADY_EXISTS.
        /// Anything else returns 255, which DBError_TO_HRESULT then keeps as the final code.
        /// </summary>
        private static UInt16 SQLNumber_TO_DBErrorCode(int errCode) {
            switch (errCode) {
                case 109:
                    return 30;
                case 156:
                    return 59;
                case 207:
                    return 65;
                case 208:
                    return 61;
                case 2705:
                    return 64;
                case 2714:
                    return 60;
                case 2715:
                    return 59;
                // Both numbers share 59 with the syntax and access group.
                case 4060:
                case 18456:
                    return 59;
                default:
                    return 255;
            }
        }
    }
}

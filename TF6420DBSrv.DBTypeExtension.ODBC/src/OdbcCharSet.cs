/*
 * Bundles the SQL dialect settings an ODBC database type uses: the identifier quote character, the
 * equality keyword, the row-limit expression and whether that limit goes at the end of the
 * statement. The setters are internal, so only this assembly can change them after construction.
 * ToString gives, for example, [ " | LIKE | FIRST 1 | False ].
 */
using System;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.ODBC
{
    public class OdbcCharSet
    {
        public OdbcCharSet(char quotationMark, string equals, string limitExp, bool limitExpAtEnd)
        {
            this.QuotationMark = quotationMark;
            this.EqualsKeyword = equals;
            this.LimitExp = limitExp;
            this.LimitExpAtEnd = limitExpAtEnd;
        }

        public char QuotationMark { get; internal set; }

        public string EqualsKeyword { get; internal set; }

        public string LimitExp { get; internal set; }

        public bool LimitExpAtEnd { get; internal set; }

        public override string ToString()
        {
            return String.Format("[ {0} | {1} | {2} | {3} ]", this.QuotationMark, this.EqualsKeyword, this.LimitExp, this.LimitExpAtEnd);
        }
    }
}

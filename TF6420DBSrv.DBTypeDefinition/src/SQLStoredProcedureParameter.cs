/*
 * Describes one stored-procedure parameter: its name, database type id, per-element value size,
 * direction and element count. Sizes are derived from ParameterValueSize and nArrayCount.
 */
using System;

namespace TF6420DBSrv.DBTypeDefinition
{
    public class SQLStoredProcedureParameter
    {
        public SQLStoredProcedureParameter(string name, int type, int size)
        {
            ParameterName = name;
            DBParameterTypeID = type;
            ParameterValueSize = size;
        }

        public string ParameterName { get; set; }
		
        public int ParameterValueSize { get; set; }
        public int DBParameterTypeID { get; set; }

        public ParameterType Type { get; set; }

        public int nArrayCount { get; set; }
        /// <summary>
        /// Returns one entry per element, each equal to ParameterValueSize; for example size 8 with
        /// nArrayCount 3 gives [8, 8, 8], and a count of 0 gives an empty array.
        /// </summary>
        public int[] GetArrayValueSizes()
        {
            int[] arrayValueSize = new int[nArrayCount];
            for (int i = 0; i < nArrayCount; i++)
            {
                arrayValueSize[i] = ParameterValueSize;
            }
            return arrayValueSize;
        }

        public object objParameterValue { get; set; }

        public enum ParameterType
        {
            Input,
            Output,
            InputOutput,
            ReturnValue,
            OracleCursor,
        };

        /// <summary>
        /// Total bytes for all elements, e.g. 8 * 3 = 24.
        /// </summary>
        public int ArraySize
        {
            get { return ParameterValueSize * nArrayCount; }
        }

        /// <summary>
        /// Name length plus four 4-byte fields plus nArrayCount; for name "p1" and count 3 this is
        /// 2 + 16 + 3 = 21. ParameterName must not be null here.
        /// </summary>
        public int Size
        {
            get
            { 
                return this.ParameterName.Length + 4 + 4 + 4 + 4 + this.nArrayCount;
            }
        }
    }
}

/*
 * Adds a Field overload to the InfluxDB client's PointData that takes the field type as a string
 * and calls the matching typed Field method, converting or casting the boxed value to fit. A type
 * name it does not know returns the point unchanged, so that field is left out.
 */
using InfluxDB.Client.Writes;
using System;

namespace TF6420DBSrv.DBTypeExtension.InfluxDB2
{
    public static class DataPointExtension
    {
        // Extends the InfluxDB.Client class PointData
        public static PointData Field(this PointData datapoint, string name, object value, string type)
        {
            // The match ignores case. A null type throws NullReferenceException here. The
            // "string", "bool", "boolean", "byte" and datetime cases cast directly, so they throw
            // InvalidCastException unless the boxed value is exactly that type. The other cases
            // use Convert, which accepts any convertible value; for example, a boxed int 5 under
            // "double" becomes 5.0.
            switch (type.ToLowerInvariant())
            {
                case "string": return datapoint.Field(name, (string)value);
                case "double": return datapoint.Field(name, Convert.ToDouble(value));
                case "long": return datapoint.Field(name, Convert.ToInt64(value));
                case "int64": return datapoint.Field(name, Convert.ToInt64(value));
                case "float": return datapoint.Field(name, Convert.ToSingle(value));
                case "decimal": return datapoint.Field(name, Convert.ToDecimal(value));
                case "bool": return datapoint.Field(name, (bool)value);
                case "boolean": return datapoint.Field(name, (bool)value);
                case "uint": return datapoint.Field(name, Convert.ToUInt32(value));
                case "ulong": return datapoint.Field(name, Convert.ToUInt64(value));
                case "byte": return datapoint.Field(name, (byte)value);
                // Boxing the DateTime back to object makes the call use the client's Field
                // overload that takes object.
                case "datetime": return datapoint.Field(name, (object)(DateTime)value);
                case "datetime64": return datapoint.Field(name, (object)(DateTime)value);
                default: return datapoint;
            }
        }
    }
}

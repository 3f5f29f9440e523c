// Stands in for SQL Server's built-in date functions that EF6's DbFunctions.TruncateTime and DbFunctions.AddMinutes
// reach SQLite as (calls named TruncateTime(date) and AddMinutes(date, minutes)), and for the distance the store
// procedures computed. Dates come and go in the provider's own text form.
using System;
using System.Data.SQLite;

namespace SqlServer
{
    [SQLiteFunction(Name = "TruncateTime", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class TruncateTime : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            return args[0] is string ? SQLiteConvert.ToString(SQLiteConvert.ToDateTime((string)args[0]).Date) : args[0];
        }
    }

    [SQLiteFunction(Name = "AddMinutes", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class AddMinutes : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            return args[0] is string && !(args[1] is DBNull)
                ? (object)SQLiteConvert.ToString(SQLiteConvert.ToDateTime((string)args[0]).AddMinutes(Convert.ToDouble(args[1])))
                : DBNull.Value;
        }
    }

    /// <summary>
    /// DistanceInMiles(lat1, lng1, lat2, lng2): the great-circle distance by the haversine formula.
    /// </summary>
    [SQLiteFunction(Name = "DistanceInMiles", Arguments = 4, FuncType = FunctionType.Scalar)]
    public class DistanceInMiles : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            double lat1 = Radians(args[0]), lat2 = Radians(args[2]);
            double h = Math.Pow(Math.Sin((lat2 - lat1) / 2), 2)
                + Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin((Radians(args[3]) - Radians(args[1])) / 2), 2);
            return 2 * 3958.8 * Math.Asin(Math.Sqrt(h));
        }

        private static double Radians(object degrees)
        {
            return Convert.ToDouble(degrees) * Math.PI / 180;
        }
    }
}

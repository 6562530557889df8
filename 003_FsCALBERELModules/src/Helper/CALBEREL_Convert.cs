using System;

namespace FsCALBEREL_Modules.Helper
{
    static class CALBEREL_Convert
    {
        /// <summary>
        /// Converts an object to bool. Checks if the object is DBNull value before conversion.
        /// </summary>
        /// <returns>False if DBNull value.</returns>
        public static bool ToBooleanWithDBNullCheck(this object a_val)
        {
            // A DBNull value gives false; a plain null goes on to Convert.ToBoolean, which also
            // gives false. Strings other than "True" or "False" throw.
            if (DBNull.Value.Equals(a_val))
            {
                return false;
            }

            return Convert.ToBoolean(a_val);
        }
        /// <summary>
        /// Converts an object to int. Checks if the object is DBNull value before conversion.
        /// </summary>
        /// <returns>0 if DBNull value.</returns>
        public static int ToInt32WithDBNullCheck(object a_val)
        {
            // A DBNull value gives 0; values outside the int range make Convert.ToInt32 throw.
            if (DBNull.Value.Equals(a_val))
            {
                return 0;
            }

            return Convert.ToInt32(a_val);
        }

        /// <summary>
        /// Converts an object to string. Checks if the object is DBNull value before conversion.
        /// </summary>
        /// <returns>The given default (an empty string unless set) if DBNull value.</returns>
        public static string ToStringWithDBNullCheck(this object a_val, string a_defaultIfDBNull="")
        {
            if (DBNull.Value.Equals(a_val))
            {
                return a_defaultIfDBNull;
            }

            return Convert.ToString(a_val);
        }

        /// <summary>
        /// The Unix epoch, kept with DateTimeKind.Unspecified.
        /// </summary>
        static DateTime m_unixBaseTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);

        public static DateTime UnixTimeStampToDateTime(long a_timeStamp)
        {
            return UnixTimeStampToDateTime((double)a_timeStamp);
        }

        /// <summary>
        /// Timestamps are seconds since the epoch, e.g. 86400 gives 1970-01-02. Values outside the
        /// DateTime range make AddSeconds throw, and that error is swallowed so DateTime.MinValue
        /// comes back instead.
        /// </summary>
        public static DateTime UnixTimeStampToDateTime(double a_timeStamp)
        {
            DateTime dateTime = DateTime.MinValue;

            try
            {
                dateTime = m_unixBaseTime.AddSeconds(a_timeStamp);
            }
            catch
            {
            }

            return dateTime;
        }
    }
}

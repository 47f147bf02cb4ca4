using System;

namespace Agility.Utils
{
    public static class Helper
    {
        /// <summary>
        /// The value cut, not rounded, to that many decimals: 2.789 gives "2.78".
        /// </summary>
        public static string tFloat(float value, int decimals = 2)
        {
            decimal factor = (decimal)Math.Pow(10, decimals);
            return (Math.Truncate((decimal)value * factor) / factor).ToString();
        }
    }
}

using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace NorbeNix
{
    /// <summary>Small shared helpers: temporary files, file names, dates as stored in the database, SQL lists.</summary>
    public static class Comune
    {
        /// <summary>Path of a new, not yet existing file in pFolder, or in the temporary folder when pFolder is null.</summary>
        public static string GetDORSARIORandomFileName(string pFolder = null)
        {
            return Path.Combine(pFolder ?? Path.GetTempPath(), "DORSARIO_" + Guid.NewGuid().ToString("N") + ".tmp");
        }

        /// <summary>The file-name part of a path written with backslashes or slashes.</summary>
        public static string GetFileName(string pPath)
        {
            return pPath.Substring(pPath.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
        }

        public static bool IsNumeric(string pValue)
        {
            double d;
            return double.TryParse(pValue, NumberStyles.Any, CultureInfo.InvariantCulture, out d);
        }

        /// <summary>Today as the DATA columns store it, yyyyMMdd.</summary>
        public static string GetNowDate4DB()
        {
            return DateTime.Now.ToString("yyyyMMdd");
        }

        /// <summary>A DATA value (yyyyMMdd) as a date of the current culture; other text is returned as it is.</summary>
        public static string FormatDateFromDB(string pData)
        {
            DateTime d;
            return DateTime.TryParseExact(pData.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d.ToShortDateString() : pData;
        }

        /// <summary>An ORA value (HHmmss) as a time of the current culture; other text is returned as it is.</summary>
        public static string FormatTimeFromDB(string pOra)
        {
            DateTime d;
            return DateTime.TryParseExact(pOra.Trim(), "HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d.ToLongTimeString() : pOra;
        }

        /// <summary>A DATA value (yyyyMMdd) as yyyy-MM-dd; other text is returned as it is.</summary>
        public static string FormatDateFromDB_YYYY_MM_DD(string pData)
        {
            DateTime d;
            return DateTime.TryParseExact((pData ?? "").Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d.ToString("yyyy-MM-dd") : pData;
        }

        /// <summary>"a,b" → 'a','b': each element of the list, trimmed, between quotes, a quote inside doubled.</summary>
        public static string FormatCharSQLValue(string pList, char pSeparator, char pQuote)
        {
            string q = pQuote.ToString();
            return string.Join(",", pList.Split(pSeparator).Select(s => q + s.Trim().Replace(q, q + q) + q));
        }
    }
}

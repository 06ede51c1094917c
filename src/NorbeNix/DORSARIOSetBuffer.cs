using System;
using System.Collections.Generic;
using System.Text;

namespace NorbeNix
{
    /// <summary>
    /// Fixed-width records held as an array of fields. A layout is the list of the start offsets
    /// of its fields: field i runs from offset i to offset i+1, the last one to the end of the line.
    /// </summary>
    public static class DORSARIOSetBuffer
    {
        /// <summary>Cuts the line at the offsets; a line too short gives short or empty fields.</summary>
        public static string[] Init(string pLine, int[] pOffsets)
        {
            string[] fields = new string[pOffsets.Length];
            for (int i = 0; i < pOffsets.Length; i++)
            {
                int start = Math.Min(pOffsets[i], pLine.Length);
                int end = i + 1 < pOffsets.Length ? Math.Min(pOffsets[i + 1], pLine.Length) : pLine.Length;
                fields[i] = pLine.Substring(start, Math.Max(0, end - start));
            }
            return fields;
        }

        /// <summary>The fields joined as they are.</summary>
        public static string Make(string[] pFields)
        {
            return string.Concat(pFields);
        }

        public static string GetFormattedBuffer(string[] pFields, int[] pOffsets)
        {
            return GetFormattedBuffer(pFields, pOffsets, ' ', false);
        }

        /// <summary>
        /// The fields laid out at the offsets: each one cut or padded with pPad to its width, on the
        /// right, or on the left when pAlignRight; the last field, which has no width, as it is.
        /// </summary>
        public static string GetFormattedBuffer(string[] pFields, int[] pOffsets, char pPad, bool pAlignRight)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < pFields.Length; i++)
            {
                string value = pFields[i] ?? "";
                if (i + 1 < pOffsets.Length)
                {
                    int width = pOffsets[i + 1] - pOffsets[i];
                    if (value.Length > width) value = value.Substring(0, width);
                    value = pAlignRight ? value.PadLeft(width, pPad) : value.PadRight(width, pPad);
                }
                sb.Append(value);
            }
            return sb.ToString();
        }

        public static T GetFieldValueByName<T>(T[] pBuffer, List<string> pFieldList, string pFieldName)
        {
            return pBuffer[pFieldList.IndexOf(pFieldName)];
        }

        public static void SetFieldValueByName<T>(T[] pBuffer, List<string> pFieldList, string pFieldName, T pValue)
        {
            pBuffer[pFieldList.IndexOf(pFieldName)] = pValue;
        }
    }
}

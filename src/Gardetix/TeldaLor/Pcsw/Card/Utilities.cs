using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// Text helpers shared by the command center and the parsers.
    /// </summary>
    internal static class Utilities
    {
        /// <summary>
        /// Splits a response line at the commas outside double quotes; each field is trimmed of
        /// spaces and keeps its quotes. An empty line gives no fields.
        /// </summary>
        internal static string[] ParseLine(string line)
        {
            List<string> fields = new List<string>();
            if (string.IsNullOrEmpty(line))
            {
                return fields.ToArray();
            }
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            foreach (char c in line)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                }
                if (c == ',' && !quoted)
                {
                    fields.Add(field.ToString().Trim());
                    field.Length = 0;
                }
                else
                {
                    field.Append(c);
                }
            }
            fields.Add(field.ToString().Trim());
            return fields.ToArray();
        }

        /// <summary>
        /// Reads the operators of an AT+COPS=? reply, "(stat,"long","short","numeric"[,act]),...",
        /// up to the lists of supported modes. Each entry is the string array of its fields with
        /// the quotes removed.
        /// </summary>
        internal static ArrayList parseOperator(string line)
        {
            ArrayList operators = new ArrayList();
            if (string.IsNullOrEmpty(line))
            {
                return operators;
            }
            int position = 0;
            while (position < line.Length)
            {
                int open = line.IndexOf('(', position);
                if (open < 0)
                {
                    break;
                }
                int close = line.IndexOf(')', open);
                if (close < 0)
                {
                    break;
                }
                string[] fields = ParseLine(line.Substring(open + 1, close - open - 1));
                // Entries without a quoted name are the lists of supported modes and formats.
                if (fields.Length < 4 || !fields[1].StartsWith("\""))
                {
                    break;
                }
                for (int i = 0; i < fields.Length; i++)
                {
                    fields[i] = fields[i].Trim('"');
                }
                operators.Add(fields);
                position = close + 1;
            }
            return operators;
        }

        internal static byte[] StringToAsciiBytes(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        internal static string AsciiBytesToString(byte[] bytes)
        {
            return Encoding.ASCII.GetString(bytes);
        }

        /// <summary>
        /// UCS2 hex of a command parameter: four hex digits per character, big endian.
        /// </summary>
        internal static string EncodeCommandParameter(string parameter)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Encoding.BigEndianUnicode.GetBytes(parameter))
            {
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Text of a UCS2 hex parameter; a parameter that is not UCS2 hex is returned unchanged.
        /// </summary>
        internal static string DecodeResponseParameter(string parameter)
        {
            if (parameter.Length == 0 || parameter.Length % 4 != 0)
            {
                return parameter;
            }
            byte[] bytes = new byte[parameter.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(parameter.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i]))
                {
                    return parameter;
                }
            }
            return Encoding.BigEndianUnicode.GetString(bytes);
        }

        /// <summary>
        /// Lets the resource texts follow the user's regional culture on the calling thread.
        /// </summary>
        internal static void CultureOverride()
        {
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
        }
    }
}

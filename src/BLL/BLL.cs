using System;
using System.Collections;
using System.Data;
using System.Globalization;
using DAL;

namespace BLL
{
    /// <summary>
    /// Builds the insert and update statements the pages run, and runs SQL.
    /// </summary>
    public class BLL
    {
        /// <summary>A value as a T-SQL literal: text quoted, dates as yyyy-MM-dd HH:mm:ss.</summary>
        internal static string Literal(object value)
        {
            if (value == null || value is DBNull) return "null";
            if (value is DateTime) return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") + "'";
            if (value is int || value is long || value is decimal || value is double)
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            return "'" + value.ToString().Replace("'", "''") + "'";
        }

        internal static string Where(ArrayList conditions)
        {
            if (conditions == null || conditions.Count == 0) return "";
            string[] items = new string[conditions.Count];
            for (int i = 0; i < conditions.Count; i++)
            {
                items[i] = conditions[i].ToString();
            }
            return " where " + string.Join(" and ", items);
        }

        public static string getInsertSQL(string table, Hashtable values)
        {
            ArrayList keys = new ArrayList();
            ArrayList literals = new ArrayList();
            foreach (DictionaryEntry entry in values)
            {
                keys.Add(entry.Key.ToString());
                literals.Add(Literal(entry.Value));
            }
            return "insert into " + table + " (" + string.Join(",", (string[])keys.ToArray(typeof(string))) + ") values ("
                + string.Join(",", (string[])literals.ToArray(typeof(string))) + ")";
        }

        public static string getUpdateSQL(string table, Hashtable values, ArrayList conditions)
        {
            ArrayList sets = new ArrayList();
            foreach (DictionaryEntry entry in values)
            {
                sets.Add(entry.Key + "=" + Literal(entry.Value));
            }
            return "update " + table + " set " + string.Join(",", (string[])sets.ToArray(typeof(string))) + Where(conditions);
        }

        public static int ExecuteNonQuery(string sql)
        {
            return CBase.ExecuteNonQuery(sql);
        }

        public static DataTable getDataTable(string sql)
        {
            return CBase.ExecuteDataSet(sql).Tables[0];
        }
    }

    /// <summary>
    /// Builds the list queries and reads them for the grids' ObjectDataSource.
    /// </summary>
    public class DBSelect
    {
        private const string RowNumber = "tempRowNumber";
        private const string OrderMark = "{order}";

        /// <summary>
        /// "select fields from tables where conditions"; the field tempRowNumber numbers the rows in
        /// the order GetOnePageData is given.
        /// </summary>
        public static string GetSqlByCondition(string[] tables, string[] fields, ArrayList conditions)
        {
            string[] items = new string[fields.Length];
            for (int i = 0; i < fields.Length; i++)
            {
                items[i] = fields[i] == RowNumber ? "ROW_NUMBER() OVER (ORDER BY " + OrderMark + ") as " + RowNumber : fields[i];
            }
            return "select " + string.Join(",", items) + " from " + string.Join(",", tables) + BLL.Where(conditions);
        }

        /// <summary>The rows of the query in the order asked for; the grid pages through them.</summary>
        public DataTable GetOnePageData(string strSQL, string order, string orderType)
        {
            string orderBy = order + " " + orderType;
            return CBase.ExecuteDataSet(strSQL.Replace(OrderMark, orderBy) + " order by " + orderBy).Tables[0];
        }
    }
}

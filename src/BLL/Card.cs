/*
 * Data access for the card and patient pages. Each method builds a SQL query, runs it through
 * CBase and returns the result as a DataSet, DataTable, string or bool. Lookups keyed by caller
 * values pass them as SqlParameters. Methods taking an ArrayList of conditions append them as a
 * where clause through BLL.Where, which joins their text with "and". Single-value lookups turn a
 * missing row into an empty string. The existence checks rely on ExecuteScalar returning null when
 * no row comes back.
 */
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using DAL;

namespace BLL.Card
{
    /// <summary>
    /// Patients, cards and the lookup lists of the card pages.
    /// </summary>
    public class Card
    {
        /// <summary>
        /// A null or empty conditions list leaves the query unchanged, because Where then returns
        /// an empty string; the lookup lists below pass null.
        /// </summary>
        private static DataSet Select(string sql, ArrayList conditions)
        {
            return CBase.ExecuteDataSet(sql + global::BLL.BLL.Where(conditions));
        }

        /// <summary>
        /// True when the query yields any first row; ExecuteScalar returns null only when there is
        /// no row, so the value selected does not matter.
        /// </summary>
        private static bool Exists(string sql, params SqlParameter[] parameters)
        {
            return CBase.ExecuteScalar(sql, parameters) != null;
        }

        /// <summary>Card types in use: CardName, CardValue (the usage type code) and Price.</summary>
        public static DataTable Get_Card_Usage_Type(string hospitalID, string useFlag)
        {
            return CBase.ExecuteDataSet("select UsageType as CardName, UsageTypeCode as CardValue, Price from Card_Usage_Type where HospitalID=@h and UseFlag=@f order by UsageTypeCode",
                new SqlParameter("@h", hospitalID), new SqlParameter("@f", useFlag)).Tables[0];
        }

        /// <summary>The patient with the extension data, for the card issue form.</summary>
        public static DataTable Get_PatientInfo(string hospitalID, string patientID)
        {
            // The left join keeps a patient with no extension row; that patient's PE columns come
            // back null.
            return CBase.ExecuteDataSet("select PM.*, PE.* from Pat_Master_Info PM left join Pat_Extension_Info PE on PM.HospitalID=PE.HospitalID and PM.PatientID=PE.PatientID where PM.HospitalID=@h and PM.PatientID=@p",
                new SqlParameter("@h", hospitalID), new SqlParameter("@p", patientID)).Tables[0];
        }

        public static DataSet GetDat_PatMaster_Exteninfo(ArrayList conditions)
        {
            // Both tables have HospitalID and PatientID, so conditions on those columns need the
            // PM or PE alias.
            return Select("select PM.*, PE.* from Pat_Master_Info PM left join Pat_Extension_Info PE on PM.HospitalID=PE.HospitalID and PM.PatientID=PE.PatientID", conditions);
        }

        public static DataTable Card_Master_Info(ArrayList conditions)
        {
            return Select("select * from Card_Master_Info", conditions).Tables[0];
        }

        /// <summary>The next numeric patient ID: one past the largest.</summary>
        public static string MaxNum_PatMasterInfo(ArrayList conditions)
        {
            // The cast to int makes the maximum numeric, so for example 10 ranks above 9 instead
            // of following text order.
            object max = CBase.ExecuteScalar("select max(cast(PatientID as int)) from Pat_Master_Info" + global::BLL.BLL.Where(conditions));
            // An empty table gives DBNull and so the ID "1"; otherwise a largest ID of 41 gives
            // "42".
            return max == null || max is System.DBNull ? "1" : (System.Convert.ToInt64(max) + 1).ToString();
        }

        public static bool Check_PatientID_In_Pat_Master_Info(string patientID, string hospitalID)
        {
            return Exists("select PatientID from Pat_Master_Info where PatientID=@p and HospitalID=@h",
                new SqlParameter("@p", patientID), new SqlParameter("@h", hospitalID));
        }

        public static bool Check_PatientID_In_Pat_Extenssion_Info(string patientID, string hospitalID)
        {
            return Exists("select PatientID from Pat_Extension_Info where PatientID=@p and HospitalID=@h",
                new SqlParameter("@p", patientID), new SqlParameter("@h", hospitalID));
        }

        public static string Get_PatId_InsuranceNO(string hospitalID, string insuranceType, string insuranceNo)
        {
            object id = CBase.ExecuteScalar("select PatientID from Pat_Extension_Info where HospitalID=@h and InsuranceType=@t and InsuranceID=@n",
                new SqlParameter("@h", hospitalID), new SqlParameter("@t", insuranceType), new SqlParameter("@n", insuranceNo));
            // No match gives an empty string, which Check_Pat_InsuranceNO_Bool reads as "no
            // patient holds this number".
            return id == null ? "" : id.ToString();
        }

        public static bool Check_Pat_InsuranceNO_Bool(string hospitalID, string insuranceType, string insuranceNo)
        {
            return Get_PatId_InsuranceNO(hospitalID, insuranceType, insuranceNo) != "";
        }

        /// <summary>
        /// The five fixed lookup lists take no filter and come back ordered by their code column.
        /// </summary>
        public static DataSet GetData_Nation() { return Select("select NationCode, NationName from G_S_Nation order by NationCode", null); }
        public static DataSet GetData_Country() { return Select("select CountryCode, CountryName from G_S_Country order by CountryCode", null); }
        public static DataSet GetData_Occupation() { return Select("select OccupationCode, OccupationName from G_S_Occupation order by OccupationCode", null); }
        public static DataSet GetData_CertificateClass() { return Select("select CertificateClassCode, CertificateClassName from G_S_CertificateClass order by CertificateClassCode", null); }
        public static DataSet GetData_RelationShip() { return Select("select RelationshipCode, RelationshipName from G_S_Relationship order by RelationshipCode", null); }
        /// <summary>
        /// These two take caller conditions and have no order by, so the database decides the row
        /// order.
        /// </summary>
        public static DataSet GetData_FeeType(ArrayList conditions) { return Select("select FeeType from G_B_FeeType", conditions); }
        public static DataSet GetData_InsuranceType2(ArrayList conditions) { return Select("select InsuranceType from G_B_InsuranceType", conditions); }
    }
}

namespace BLL.CardManagement
{
    /// <summary>
    /// Card types and the link between insurance type and fee type, read through CBase.
    /// </summary>
    public class CardManagement
    {
        /// <summary>Card types: CardType (the usage type code), CardName and Price.</summary>
        public static DataSet GetCardType(ArrayList conditions)
        {
            // Reads the same rows as Card.Get_Card_Usage_Type, but the code is aliased CardType
            // and the rows are filtered by the caller's conditions instead of by hospital and use
            // flag.
            return CBase.ExecuteDataSet("select UsageTypeCode as CardType, UsageType as CardName, Price from Card_Usage_Type" + global::BLL.BLL.Where(conditions));
        }

        /// <summary>The fee type that goes with an insurance type.</summary>
        public static string InsuranceTypeSelectedFeeType(string insuranceType)
        {
            // Filters by insurance type only, with no hospital; when several rows match,
            // ExecuteScalar returns the first one's FeeType.
            object feeType = CBase.ExecuteScalar("select FeeType from G_B_InsuranceType where InsuranceType=@t", new SqlParameter("@t", insuranceType));
            return feeType == null ? "" : feeType.ToString();
        }

        public static DataTable GetFeeTypeInur(string hospitalID)
        {
            return CBase.ExecuteDataSet("select InsuranceType, FeeType from G_B_InsuranceType where HospitalID=@h", new SqlParameter("@h", hospitalID)).Tables[0];
        }
    }
}

namespace BLL.ADMIT
{
    public class Pat_Info
    {
        /// <summary>A system parameter of the hospital; empty when it is not set.</summary>
        public static string Get_SysParamValue(string hospitalID, string name)
        {
            object value = CBase.ExecuteScalar("select ParamValue from G_B_System_Parameter where HospitalID=@h and ParamName=@n",
                new SqlParameter("@h", hospitalID), new SqlParameter("@n", name));
            // A missing row gives an empty string, and a stored null gives DBNull, whose ToString
            // is also empty.
            return value == null ? "" : value.ToString();
        }
    }
}

namespace BLL.Admin
{
    public class UserPower
    {
        /// <summary>The account's rights in a system, as ",right,right,"; empty when none.</summary>
        public string getSysRights(string accountID, string systemCode, string hospitalID)
        {
            object rights = CBase.ExecuteScalar("select Rights from G_B_Account_Rights where AccountID=@a and SystemCode=@s and HospitalID=@h",
                new SqlParameter("@a", accountID), new SqlParameter("@s", systemCode), new SqlParameter("@h", hospitalID));
            // A missing row gives an empty string, the same as an account with no rights.
            return rights == null ? "" : rights.ToString();
        }
    }
}

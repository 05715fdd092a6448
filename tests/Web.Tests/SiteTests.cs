/*
 * Exercises the served web and card sites end to end, from a cookie-holding Visitor: sign-in,
 * patient search lists, card issue, card management and each row action, and the AJAX checks the
 * pages offer. All tests share the Sites fixture and one database. They therefore issue their own
 * cards under distinct card numbers and find their rows by those numbers. Issue fills and posts
 * the card issue form, and SetState calls the card list's state change with pipe-joined
 * parameters. Many asserts read back state through the issue page's AJAX methods, such as CardFlag
 * for a card's state.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Web.Tests
{
    /// <summary>Each page's jobs through the served sites, and the checks the pages make.</summary>
    [Collection("sites")]
    public class SiteTests
    {
        /// <summary>
        /// The card issue page and the AJAX type names that its page and the card list register.
        /// </summary>
        private const string AddPage = "CardManagement/Add_PatInfo_card.aspx";
        private const string AddType = "Web.CardManagement.Add_PatInfoCard";
        private const string ListType = "Web.CardManagement.CardList";

        /// <summary>Issues a card on the card issue page; returns the patient ID it saved.</summary>
        private static string Issue(Visitor visitor, string cardNo, string name, string patientID = null, bool knownCard = false, string birthday = "1980-05-01", System.Action meanwhile = null)
        {
            // The page is loaded first, because the save posts back this page's own form with its
            // hidden fields.
            visitor.Get(AddPage);
            // Runs between loading the page and saving it, so that another save can happen after
            // this page has filled in its patient ID.
            if (meanwhile != null) meanwhile();
            Dictionary<string, string> changes = new Dictionary<string, string>
            {
                { "txt_cardNo", cardNo }, { "txt_Name", name }, { "txt_Birthday", birthday }, { "ddl_cardType", "01" },
                { "Drp_Nation", "01" }, { "txt_Organization", "Works " + name }, { "txt_InsuranceID", "INS-" + cardNo }, { "Drp_InsuranceType", "城镇职工" }
            };
            // Giving a patient ID saves the card for that existing patient instead of a new one.
            if (patientID != null)
            {
                changes["txt_patID"] = patientID;
                changes["Hidden_PatientIDType"] = "1";
            }
            // Marks the card number as already known, which the page needs to issue a card that
            // was used before.
            if (knownCard) changes["hid_IsExistCardInfo"] = "1";
            visitor.PostBack("LbtnSave", "", changes);
            // The reply script contains resetText() after a successful save, and this is the sign
            // checked here.
            Assert.Contains("resetText();", visitor.Html);
            return visitor.Field("hid_PatID");
        }

        private static string SetState(Visitor visitor, params string[] para)
        {
            // The parameters are joined with '|' into one string, in the form the list's script
            // sends.
            return (string)visitor.Ajax(ListType, "setState", new { para = string.Join("|", para) });
        }

        [Fact]
        public void VisitorWithoutSessionSignsInAndComesBack()
        {
            Visitor visitor = new Visitor(false);
            visitor.Get("CARD/Card_Add.aspx");
            // Without a session the page redirects to sign-in with the page as ReturnUrl. The
            // redirect is followed, so Url is the sign-in address.
            Assert.StartsWith("/SignIn.ashx?ReturnUrl=", visitor.Url);
            // Posting the sign-in form with the ReturnUrl brings the visitor back to the page it
            // first asked for, now with the hospital in its hidden field.
            visitor.Post(visitor.Url, new Dictionary<string, string> { { "HospitalID", "H001" }, { "WorkerID", "W001" }, { "AccountID", "A001" }, { "ReturnUrl", "/CARD/Card_Add.aspx" } });
            Assert.Equal("/CARD/Card_Add.aspx", visitor.Url);
            Assert.Equal("H001", visitor.Field("Hidden_HospitalID"));
        }

        [Fact]
        public void CardSiteStartPageOpens()
        {
            Visitor visitor = new Visitor(false);
            Assert.Contains("<h1>病人卡</h1>", visitor.Get(Sites.Card + "Default.aspx"));
        }

        [Fact]
        public void CardAddListsCardTypesAndLooksUpThePatient()
        {
            Visitor visitor = new Visitor();
            string patientID = Issue(visitor, "ADD-001", "王二");
            visitor.Get("CARD/Card_Add.aspx");
            Assert.Contains("就诊卡", visitor.Html);
            Assert.Contains("临时卡", visitor.Html);
            Assert.DoesNotContain("停用卡", visitor.Html);
            Assert.Contains("病人发卡", visitor.Html);
            // The AJAX call returns a table as a dictionary whose "Rows" entry is a list of rows
            // keyed by column name.
            Dictionary<string, object> table = (Dictionary<string, object>)visitor.Ajax("Web.CARD.Card_Add", "Get_PatientInfo", new { hospitalID = "H001", patientID });
            Dictionary<string, object> row = (Dictionary<string, object>)((ArrayList)table["Rows"])[0];
            Assert.Equal("王二", row["Name"]);
            Assert.Equal("Works 王二", row["Organization"]);
        }

        [Fact]
        public void PatientListSearchesSortsAndPages()
        {
            Visitor visitor = new Visitor();
            // Eleven patients with the same name prefix give one full page of ten rows and a
            // second page of one.
            for (int i = 0; i < 11; i++) Issue(visitor, "LIST-" + i, "李" + (char)('A' + i));
            visitor.Get("CARD/Card_PatList.aspx?para=|李|-1||");
            Assert.Equal("text/html", visitor.ContentType);
            List<string[]> rows = visitor.Rows();
            Assert.Equal(10, rows.Count);
            Assert.All(rows, r => Assert.StartsWith("李", r[1]));
            // A postback on the grid with Page$2 moves to page 2, which holds the one remaining
            // row.
            visitor.PostBack("sgv1", "Page$2");
            Assert.Single(visitor.Rows());
            visitor.Get("CARD/Card_PatList.aspx?para=|李|-1||");
            // Sorting on the same column twice flips the order: the first click gives the first
            // name, the second gives the last.
            visitor.PostBack("sgv1", "Sort$Name");
            Assert.Equal("李A", visitor.Rows()[0][1]);
            visitor.PostBack("sgv1", "Sort$Name");
            Assert.Equal("李K", visitor.Rows()[0][1]);
            visitor.PostBack("sgv1", "Sort$PatientID");
            List<string> ids = visitor.Rows().Select(r => r[0]).ToList();
            // Patient IDs are expected in ordinal string order.
            Assert.Equal(ids.OrderBy(id => id, System.StringComparer.Ordinal).ToList(), ids);
            Assert.Contains("choice(0)", visitor.Html);

            // The age the list is expected to match, for the birthday 1980-05-01 used by Issue.
            // Before day 121 of the year the birthday has not been reached, so one is taken off:
            // on day 100 of 2025 this gives 2025 - 1980 - 1 = 44.
            int age = System.DateTime.Today.Year - 1980 - (System.DateTime.Today.DayOfYear < 121 ? 1 : 0);
            visitor.Get("CARD/Card_PatList.aspx?para=|李A|男|" + age + "|0");
            Assert.Single(visitor.Rows());
            // The same name with the other sex value matches no one.
            visitor.Get("CARD/Card_PatList.aspx?para=|李A|女||");
            Assert.Empty(visitor.Rows());
        }

        [Fact]
        public void CardIssuePageSavesNewAndKnownPatientsAndKnownCards()
        {
            Visitor visitor = new Visitor();
            visitor.Get(AddPage);
            Assert.Contains("汉族", visitor.Html);
            Assert.Contains("身份证", visitor.Html);
            Assert.Contains("配偶", visitor.Html);
            Assert.Contains("城镇职工", visitor.Html);
            string next = visitor.Field("txt_patID");

            string patientID = Issue(visitor, "ISSUE-001", "赵四");
            // The ID the page fills in before saving is the ID that gets saved.
            Assert.Equal(next, patientID);
            Assert.Equal("0", visitor.Ajax(AddType, "CardFlag", new { CardNo = "ISSUE-001", Hid = "H001" }));
            Assert.Equal("1", visitor.Ajax(AddType, "Card_Master_Info", new { PatientID = patientID, HospitalID = "H001" }));
            Assert.Equal(patientID, visitor.Ajax(AddType, "GetPatientID", new { CarNo = "ISSUE-001", HospitalID = "H001" }));
            Assert.Equal(true, visitor.Ajax(AddType, "Check_PatientID_In_Pat_Master_Info", new { strPatientID = patientID }));
            Assert.Equal(true, visitor.Ajax(AddType, "Check_CardNo_In_Card_Master_Info", new { strPatientID = patientID, CardNo = "ISSUE-001" }));
            Assert.Equal(patientID, visitor.Ajax(AddType, "GetPatient_PatientID", new { Hid = "H001", InsuraceType = "城镇职工", InsuranceNO = "INS-ISSUE-001" }));
            Assert.Equal(true, visitor.Ajax(AddType, "GetPatient_InsuranceNO_Bool", new { Hid = "H001", InsuraceType = "城镇职工", InsuranceNO = "INS-ISSUE-001" }));
            Assert.Equal("1", visitor.Ajax(AddType, "GetRights_Flag", new { }));
            Assert.Equal("10", visitor.Ajax(AddType, "GetCardFee", new { cardType = "01" }));
            Assert.Equal("医保", visitor.Ajax(AddType, "InsuranceTypeSelectedFeeType", new { InsuranceType = "城镇职工" }));
            Assert.Equal(2, ((ArrayList)((Dictionary<string, object>)visitor.Ajax(AddType, "InsuranceTypeSelectedFeeType2", new { }))["Rows"]).Count);
            Dictionary<string, object> patient = (Dictionary<string, object>)((ArrayList)((Dictionary<string, object>)visitor.Ajax(AddType, "GetPatient_Info", new { PID = patientID, HID = "H001" }))["Rows"])[0];
            Assert.Equal("赵四", patient["Name"]);
            // A visitor signed in to H002 gets no rows even though it names H001, so the answer
            // follows the session's hospital.
            Dictionary<string, object> elsewhere = (Dictionary<string, object>)new Visitor(true, "H002").Ajax(AddType, "GetPatient_Info", new { PID = patientID, HID = "H001" });
            Assert.Empty((ArrayList)elsewhere["Rows"]);
            // The next free ID is expected to be one past the ID just saved, for example 1001
            // after 1000.
            Assert.Equal((int.Parse(patientID) + 1).ToString(), visitor.Ajax(AddType, "MaxPatientID", new { HospitalID = "H001" }));

            // Issues a second card for the same patient with a new name. The patient keeps its ID,
            // and its name is updated.
            Issue(visitor, "ISSUE-002", "赵四改", patientID);
            Assert.Equal(patientID, visitor.Ajax(AddType, "GetPatientID", new { CarNo = "ISSUE-002", HospitalID = "H001" }));
            Assert.Equal("赵四改", ((Dictionary<string, object>)((ArrayList)((Dictionary<string, object>)visitor.Ajax(AddType, "GetPatient_Info", new { PID = patientID, HID = "H001" }))["Rows"])[0])["Name"]);

            // State 2 on the first card sets its flag to 2, so the card number can be issued again
            // below.
            Assert.Equal("1", SetState(visitor, "ISSUE-001", "2", patientID, "0", "", "", "", "01"));
            Assert.Equal("2", visitor.Ajax(AddType, "CardFlag", new { CardNo = "ISSUE-001", Hid = "H001" }));
            string meanwhileID = null;
            // The known-card flag lets ISSUE-001 be issued again. Meanwhile another visitor saves
            // a new patient after this page has filled in its ID.
            string other = Issue(visitor, "ISSUE-001", "钱五", null, true, meanwhile: () => meanwhileID = Issue(new Visitor(), "ISSUE-003", "孙三"));
            // The reissued card must get a new patient, and that patient's ID must differ from the
            // one saved meanwhile.
            Assert.NotEqual(patientID, other);
            Assert.NotEqual(meanwhileID, other);
            Assert.Equal("0", visitor.Ajax(AddType, "CardFlag", new { CardNo = "ISSUE-001", Hid = "H001" }));
            Assert.Equal(other, visitor.Ajax(AddType, "GetPatientID", new { CarNo = "ISSUE-001", HospitalID = "H001" }));

            visitor.Get(AddPage);
            // Posting the same card number again without the known-card flag is expected to fail,
            // and the page shows its failure text.
            visitor.PostBack("LbtnSave", "", new Dictionary<string, string> { { "txt_cardNo", "ISSUE-001" }, { "txt_Name", "钱六" }, { "txt_Birthday", "1980-05-01" }, { "ddl_cardType", "01" } });
            Assert.Contains("操作失败", visitor.Html);
        }

        [Fact]
        public void CardManageShowsTheSearchFormAboveTheCardList()
        {
            Visitor visitor = new Visitor();
            visitor.Get("CardManagement/CardManage.aspx");
            Assert.Contains("就诊卡", visitor.Html);
            Assert.Contains("临时卡", visitor.Html);
            Assert.Contains("src=\"card_list.aspx\"", visitor.Html);
            Assert.Equal("H001", visitor.Field("hid_HospitalID"));
        }

        [Fact]
        public void CardListSearchesSortsPagesAndRunsEachRowAction()
        {
            Visitor visitor = new Visitor();
            // Angle brackets in the name check that the list decodes the name back to its exact
            // text.
            string patientID = Issue(visitor, "MANAGE-001", "孙<六>");
            Issue(visitor, "MANAGE-IN-USE", "周七");
            visitor.Get("CardManagement/card_list.aspx");
            Assert.Contains(visitor.Rows(), r => r[4] == "MANAGE-001");
            Assert.Contains("OpenCardList()", visitor.Html);

            // The hidden search value starts with the patient ID, followed by pipe-separated
            // search fields. It is expected to match exactly one row.
            visitor.PostBack("btn_search", "", new Dictionary<string, string> { { "h_value", patientID + "|||||||||1|1|1|1" } });
            string[] row = visitor.Rows().Single();
            Assert.Equal(new[] { "MANAGE-001", "在用", "01" }, row.Skip(4).Take(3).ToArray());
            // Cell 10 holds the name. Rows decodes HTML entities, so the brackets come back as
            // typed.
            Assert.Equal("孙<六>", row[10]);
            visitor.PostBack("sgv1", "Sort$Name");
            Assert.Single(visitor.Rows());
            visitor.PostBack("sgv1", "Sort$PatientID");
            Assert.Single(visitor.Rows());
            visitor.PostBack("sgv1", "Page$1");

            // The same row action is posted with different state codes in index 1. Index 6 carries
            // a replacement card number, and index 2 the patient ID.
            string[] card = { "MANAGE-001", "", patientID, "0", "2026-01-02", "test", "", "01" };
            card[1] = "1";
            // State 1 sets the card's flag to 1, and state 5 below sets it back to 0.
            Assert.Equal("1", SetState(visitor, card));
            Assert.Equal("1", visitor.Ajax(AddType, "CardFlag", new { CardNo = "MANAGE-001", Hid = "H001" }));
            card[1] = "5";
            Assert.Equal("1", SetState(visitor, card));
            Assert.Equal("0", visitor.Ajax(AddType, "CardFlag", new { CardNo = "MANAGE-001", Hid = "H001" }));
            card[1] = "3";
            Assert.Equal("1", SetState(visitor, card));
            // State 3 sets the flag to 3. The state 5 call after it puts the card back to 0 before
            // the replacement is tried.
            Assert.Equal("3", visitor.Ajax(AddType, "CardFlag", new { CardNo = "MANAGE-001", Hid = "H001" }));
            card[1] = "5";
            SetState(visitor, card);

            card[1] = "4";
            card[6] = "MANAGE-IN-USE";
            // Replacing with a card number already in use answers Err1.
            Assert.Equal("Err1", SetState(visitor, card));
            card[6] = "";
            // Replacing without a new number answers an empty string.
            Assert.Equal("", SetState(visitor, card));
            card[6] = "MANAGE-002";
            // A free number answers 4. The old card's flag becomes 2, and the new card is in use
            // under the same patient.
            Assert.Equal("4", SetState(visitor, card));
            Assert.Equal("2", visitor.Ajax(AddType, "CardFlag", new { CardNo = "MANAGE-001", Hid = "H001" }));
            Assert.Equal("0", visitor.Ajax(AddType, "CardFlag", new { CardNo = "MANAGE-002", Hid = "H001" }));
            Assert.Equal(patientID, visitor.Ajax(AddType, "GetPatientID", new { CarNo = "MANAGE-002", HospitalID = "H001" }));

            card[1] = "2";
            card[0] = "MANAGE-002";
            Assert.Equal("1", SetState(visitor, card));
            Assert.Equal("2", visitor.Ajax(AddType, "CardFlag", new { CardNo = "MANAGE-002", Hid = "H001" }));
        }

        [Fact]
        public void CardsOfAPatientWithTheirLastOperation()
        {
            Visitor visitor = new Visitor();
            string patientID = Issue(visitor, "BYPAT-001", "吴八");
            Issue(visitor, "BYPAT-002", "吴八", patientID);
            // Suspends the second card with a date and a note, so that the list shows it as the
            // patient's last operation.
            Assert.Equal("1", SetState(visitor, "BYPAT-002", "1", patientID, "0", "2030/01/01", "lost", "", "01"));
            visitor.Get("CardManagement/CardListByPatID.aspx?PatID=" + patientID);
            Assert.Equal("吴八", visitor.Field("txt_name"));
            Assert.Equal("男", visitor.Field("txt_sex"));
            Assert.Equal((System.DateTime.Today.Year - 1980).ToString(), visitor.Field("txt_age"));
            List<string[]> rows = visitor.Rows();
            Assert.Equal(2, rows.Count);
            string[] lost = rows.Single(r => r[0] == "BYPAT-002");
            Assert.Equal("挂起", lost[1]);
            // Cells 1 and 8 show the state and the last operation, cell 9 the note, and cell 11
            // the operator.
            Assert.Equal("挂起", lost[8]);
            Assert.Equal("lost", lost[9]);
            Assert.Equal("张护士", lost[11]);
            Assert.Equal("发卡", rows.Single(r => r[0] == "BYPAT-001")[8]);
            // Sorting by operation date puts the issue of the first card before the later
            // suspension of the second.
            visitor.PostBack("sgv1", "Sort$OperDate");
            Assert.Equal(new[] { "BYPAT-001", "BYPAT-002" }, visitor.Rows().Select(r => r[0]).ToArray());
        }

        [Fact]
        public void PatientSearchJoinsNamesAndFindsByCard()
        {
            Visitor visitor = new Visitor();
            string patientID = Issue(visitor, "FIND-001", "郑九");
            // The para string holds pipe-separated search values; here only the name is given.
            visitor.Get("CardManagement/PatList.aspx?para=|郑九||||");
            Assert.Equal("text/html", visitor.ContentType);
            string[] row = visitor.Rows().Single();
            Assert.Equal(patientID, row[0]);
            Assert.Equal("1980-05-01", row[3]);
            Assert.Equal("汉族", row[5]);
            Assert.Equal("中国", row[8]);
            // The last value searches by card number and finds the same patient.
            visitor.Get("CardManagement/PatList.aspx?para=|||||FIND-001");
            Assert.Equal(patientID, visitor.Rows().Single()[0]);
        }

        [Fact]
        public void ChecksThePagesMake()
        {
            Visitor visitor = new Visitor();
            // An unknown card type answers "error" and an unknown card number answers 9, so
            // callers can tell them apart from real values.
            Assert.Equal("error", visitor.Ajax(AddType, "GetCardFee", new { cardType = "99" }));
            Assert.Equal("9", visitor.Ajax(AddType, "CardFlag", new { CardNo = "NO-SUCH-CARD", Hid = "H001" }));
            // Without a session the state change does nothing and answers an empty string.
            Assert.Equal("", SetState(new Visitor(false), "ISSUE-001", "1", "1", "0", "", "", "", "01"));
        }
    }
}

/*
 * Renders a loan calculator web control with three text inputs and a Calculate button whose click
 * starts an ASP.NET client callback. On the callback, GetCallbackResult reads the posted inputs
 * and checks their ranges. It then has buildScheduleForClient return a monthly repayment schedule
 * as a script array literal, using LoanMath for the annuity factor. OnPreRender keeps typed values
 * in ViewState so Render can echo them, and links the embedded stylesheet once per page through
 * LoanHtmlLink equality. Caption texts come from settable properties, so the same strings label
 * the form and head the schedule.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Collections.Specialized;

namespace LoanCalculationControl
{
    /// <summary>
    /// LoanCalculation CSS Properties
    /// 
    ///            .LoanCalculationTable {}
    ///   .LoanCalculationFormTD { }
    ///   .LoanCalculationFormInput {}
    ///   .LoanCalculationFormButton {}
    ///
    /// </summary>
    [ToolboxData("<{0}:LoanCalculation runat=\"server\"></{0}:LoanCalculation>")]
    public class LoanCalculation : Control, ICallbackEventHandler
    {
        /// <summary>
        /// Built-in captions; each instance copies them into its own field below, so setting a
        /// property changes only that control.
        /// </summary>
        private static readonly string _DEFAULT_COL_MONTH = "Month";
        private static readonly string _DEFAULT_COL_TOTAL_PAY = "Total Payment";
        private static readonly string _DEFAULT_COL_INTEREST_PAY = "Interest Rate Payment";
        private static readonly string _DEFAULT_COL_LOAN_PAY = "Loan Payment";
        private static readonly string _DEFAULT_COL_BAL = "Loan Outstanding Balance";
        private static readonly string _DEFAULT_LBL_LOAN = "Loan Amount:";
        private static readonly string _DEFAULT_LBL_RATE = "Interest Rate:";
        private static readonly string _DEFAULT_LBL_LEN = "Loan Term (years):";
        private static readonly string _DEFAULT_LBL_CACL = "Calculate";
        private String _COL_MONTH = _DEFAULT_COL_MONTH;
        private String _COL_TOTAL_PAY = _DEFAULT_COL_TOTAL_PAY;
        private String _COL_INTEREST_PAY = _DEFAULT_COL_INTEREST_PAY;
        private String _COL_LOAN_PAY = _DEFAULT_COL_LOAN_PAY;
        private String _COL_BAL = _DEFAULT_COL_BAL;

        private String _LBL_LOAN = _DEFAULT_LBL_LOAN;
        private String _LBL_RATE = _DEFAULT_LBL_RATE;
        private String _LBL_LEN = _DEFAULT_LBL_LEN;
        private String _LBL_CACL = _DEFAULT_LBL_CACL;

        /// <summary>
        /// The Appearance category groups these captions in the designer's property grid; the COL_
        /// values head the schedule columns and the LBL_ values label the form.
        /// </summary>
        [Category("Appearance")]
        public string COL_MONTH
        {
            get { return _COL_MONTH; }
            set { _COL_MONTH = value; }
        }

        [Category("Appearance")]
        public string COL_TOTAL_PAY
        {
            get { return _COL_TOTAL_PAY; }
            set { _COL_TOTAL_PAY = value; }
        }

        [Category("Appearance")]
        public string COL_INTEREST_PAY
        {
            get { return _COL_INTEREST_PAY; }
            set { _COL_INTEREST_PAY = value; }
        }

        [Category("Appearance")]
        public string COL_LOAN_PAY
        {
            get { return _COL_LOAN_PAY; }
            set { _COL_LOAN_PAY = value; }
        }

        [Category("Appearance")]
        public string COL_BAL
        {
            get { return _COL_BAL; }
            set { _COL_BAL = value; }
        }

        [Category("Appearance")]
        public string LBL_LOAN
        {
            get { return _LBL_LOAN; }
            set { _LBL_LOAN = value; }
        }

        [Category("Appearance")]
        public string LBL_RATE
        {
            get { return _LBL_RATE; }
            set { _LBL_RATE = value; }
        }

        [Category("Appearance")]
        public string LBL_LEN
        {
            get { return _LBL_LEN; }
            set { _LBL_LEN = value; }
        }

        [Category("Appearance")]
        public string LBL_CACL
        {
            get { return _LBL_CACL; }
            set { _LBL_CACL = value; }
        }

        // ICallbackEventHandler interface implementation
        public void RaiseCallbackEvent(String eventArgument)
        {
        }

        /// <summary>
        /// Called by the callback framework after RaiseCallbackEvent; the returned string goes to
        /// the client success handler, and a thrown exception goes to the error handler.
        /// </summary>
        public String GetCallbackResult()
        {
            // The three inputs are read straight from the posted form by name, using the UniqueID
            // prefix that Render gives them, so here, OnPreRender and Render must keep the same suffixes.
            NameValueCollection form = Page.Request.Form;

            // The raw values are kept in ViewState for the checks below; a callback does not save
            // ViewState, so OnPreRender stores the posted values again on a postback for Render.
            this.ViewState["_txtLoanAmount"] = HttpUtility.HtmlDecode(form[this.UniqueID + "_amount"]);
            this.ViewState["_txtInterestRate"] = HttpUtility.HtmlDecode(form[this.UniqueID + "_interest"]);
            this.ViewState["_txtLoanYears"] = HttpUtility.HtmlDecode(form[this.UniqueID + "_length"]);

            // A missing input converts to 0 and so fails the checks below, while text that is not
            // a number makes Convert throw. Years become months, so 30 years gives 360.
            int iMonthCount = Convert.ToInt32(this.ViewState["_txtLoanYears"]) * 12;
            double dInterestRate = Convert.ToDouble(this.ViewState["_txtInterestRate"]);
            double dLoanAmount = Convert.ToDouble(this.ViewState["_txtLoanAmount"]);

            // Allowed ranges are 12 to 600 months (1 to 50 whole years), 1 to 25 percent a year
            // and 100 to 100000000 in amount; anything outside ends the callback with an
            // exception.
            if (iMonthCount < 12 || iMonthCount > 600
                || dInterestRate < 1 || dInterestRate > 25
                || dLoanAmount < 100 || dLoanAmount > 100000000)
            {
                throw new Exception("Input data exceeds allowed boundaries");
            }

            return this.buildScheduleForClient(iMonthCount, dInterestRate, dLoanAmount);
        }

        protected override void Render(HtmlTextWriter output)
        {
            // In the placeholders, {0} is the UniqueID that prefixes each input name, {1}, {4} and
            // {6} are the stored values after HTML encoding, and {2}, {3} and {5} are the label
            // texts.
            output.Write("<table cellpadding=\"2\" cellspacing=\"0\" border=\"0\" class=\"LoanCalculationTable\">" +
            "<tr><td class=\"LoanCalculationFormTD\">{2}</td><td><input class=\"LoanCalculationFormInput\" type=\"text\" name = \"{0}_amount\" value=\"{1}\"></td></tr>" +
            "<tr><td class=\"LoanCalculationFormTD\">{3}</td><td><input class=\"LoanCalculationFormInput\" type=\"text\"   name = \"{0}_interest\" value=\"{4}\"></td></tr>" +
            "<tr><td class=\"LoanCalculationFormTD\">{5}</td><td><input class=\"LoanCalculationFormInput\" type=\"text\"  name = \"{0}_length\" value=\"{6}\"></td></tr>",
            this.UniqueID,
            HttpUtility.HtmlEncode(ViewState["_txtLoanAmount"] as String),
            this._LBL_LOAN,
            this._LBL_RATE,
            HttpUtility.HtmlEncode(ViewState["_txtInterestRate"] as String),
            this._LBL_LEN,
            HttpUtility.HtmlEncode(ViewState["_txtLoanYears"] as String));

            // The button runs LoanCalculation.InitRequest and then the generated callback call.
            // That call passes the UniqueID as context, LoanCalculation.UpdateUI as the success
            // handler and LoanCalculation.CallbackError as the error handler, and runs
            // asynchronously.
            output.Write("<tr><td class=\"LoanCalculationFormTD\" colspan=\"2\"><input class=\"LoanCalculationFormButton\" name = \"{0}\" id = \"{0}\" type=\"button\" value= \"{1}\" onClick=\"javascript:LoanCalculation.InitRequest('{0}');{2};\"></td></tr>",
                this.UniqueID,
                this._LBL_CACL,
                 Page.ClientScript.GetCallbackEventReference(this, null, "LoanCalculation.UpdateUI", String.Format("'{0}'", this.UniqueID), "LoanCalculation.CallbackError", true));

            output.Write("</table>");

            // The results container id is built from UniqueID, so several calculators on one page
            // each get their own.
            output.Write("<br /><div id = \"{0}_results\"></div>", this.UniqueID);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // Keeps what was typed into the inputs, so Render echoes it back after a postback.
            if (Page.IsPostBack)
            {
                NameValueCollection form = Page.Request.Form;
                this.ViewState["_txtLoanAmount"] = form[this.UniqueID + "_amount"];
                this.ViewState["_txtInterestRate"] = form[this.UniqueID + "_interest"];
                this.ViewState["_txtLoanYears"] = form[this.UniqueID + "_length"];
            }

            // Both the script and the stylesheet must be embedded in the assembly under these
            // resource names.
            Page.ClientScript.RegisterClientScriptResource(this.GetType(), "LoanCalculationControl.LoanCalculation.js");

            String csslink = Page.ClientScript.GetWebResourceUrl(this.GetType(), "LoanCalculationControl.LoanCalculation.css");

            // Built as a LoanHtmlLink so the header search below can match an existing link by its
            // Href.
            LoanHtmlLink htmlLink = new LoanHtmlLink();
            htmlLink.Href = csslink;
            htmlLink.Attributes.Add("rel", "stylesheet");
            htmlLink.Attributes.Add("type", "text/css");

            //if css file inclusion is already set, then we do nothing
            bool hasLink = false;
            // Page.Header is used directly, so the page needs a head element with runat=server.
            foreach (Control o in Page.Header.Controls)
            {
                if (o.Equals(htmlLink))
                {
                    hasLink = true;
                    break;
                }
            }
            // The stylesheet is added only the first time, so several calculators on a page share
            // one link.
            if (!hasLink)
            {
                Page.Header.Controls.Add(htmlLink);
            }
        }

        /// <summary>
        /// Returns a script array literal made of a header row of column captions and one row per
        /// month. After every twelfth month it adds a one-cell row with the share repaid so far.
        /// All values are quoted strings.
        /// </summary>
        private string buildScheduleForClient(int iMonthCount, double dInterestRate, double dLoanAmount)
        {
            StringBuilder stbRetVal = new StringBuilder();

            stbRetVal.Append("[");
            stbRetVal.Append(String.Format("['{0}','{1}','{2}','{3}','{4}']",
                this._COL_MONTH, this._COL_TOTAL_PAY, this._COL_INTEREST_PAY, this._COL_LOAN_PAY, this._COL_BAL));

            // calculate principal with interest rate
            double dDiscountRate = LoanMath.CalculateDiscountRate(dInterestRate / 1200, iMonthCount);  // 1200=12*100, yearly percent to monthly fraction
            // Each month's payment is the same, so in the example it is 1200 / 11.2551, about
            // 106.62.
            double dMonthLoanPayment = dLoanAmount / dDiscountRate;
            double dTotalAmount = Math.Round(dMonthLoanPayment, 2);
            double dCurrMonthBalance = dLoanAmount;

            for ( int  i = 1; i <= iMonthCount; i++)
            {
                // Interest is charged on the balance still owed; in the example the first month
                // gives 12 interest and 94.62 principal, leaving 1105.38.
                double dMonthInterestPay = dInterestRate / 1200 * dCurrMonthBalance;
                double dMonthPrincipalPay = dMonthLoanPayment - dMonthInterestPay;

                dCurrMonthBalance -= dMonthPrincipalPay;

                // The balance is rounded to cents and then up to a whole unit, so 1105.38 shows as
                // 1106; the payment column repeats the same rounded payment every month.
                stbRetVal.Append(String.Format(",['{0}','{1}','{2}','{3}','{4}']", i.ToString(),
                    dTotalAmount.ToString(),
                    Math.Round(dMonthInterestPay, 2).ToString(),
                    Math.Round(dMonthPrincipalPay, 2).ToString(),
                    Math.Ceiling(Math.Round(dCurrMonthBalance, 2)).ToString()));

                // The repaid share is 100 minus the remaining balance as a percent of the loan,
                // rounded to one decimal; after the last month it is about 100.
                if (i % 12 == 0)
                    stbRetVal.Append(String.Format(",['Year {0}, repayed {1}%']",
                        i / 12,
                        Math.Round(100 - dCurrMonthBalance / dLoanAmount * 100, 1)));
                    
            }
            stbRetVal.Append("]");

            return stbRetVal.ToString();
        }
    }

    /// <summary>
    /// A link element whose equality follows its Href, used to find a stylesheet link already in
    /// the page header.
    /// </summary>
    internal class LoanHtmlLink : HtmlLink
    {
        public override bool Equals(object obj)
        {
            // Only another LoanHtmlLink with both Hrefs set is compared by Href; every other case
            // falls back to the base equality.
            if (obj != null && obj.GetType() == typeof(LoanHtmlLink))
            {
                LoanHtmlLink link = obj as LoanHtmlLink;
                if (link.Href != null && this.Href != null)
                {
                    return (link.Href == this.Href);
                }
            }
            return base.Equals(obj);
        }

        /// <summary>
        /// Hashes by Href when one is set, matching the Href comparison in Equals.
        /// </summary>
        public override int GetHashCode()
        {
            if (this.Href != null)
            {
                return this.Href.GetHashCode();
            }
            return base.GetHashCode();
        }
    }
}

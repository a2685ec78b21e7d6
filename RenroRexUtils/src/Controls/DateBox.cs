/*
 * Renders a composite date entry made of separate year, month and day text boxes, plus hour and
 * minute boxes when Time is set, along with two buttons whose onclick calls client-side calendar
 * script. CreateChildControls builds the boxes and pre-fills them from the value kept in view
 * state under the control's ID, or from the current time when AutoFill is set. It also wires up
 * the validators and script handlers. SelectedValue reads the typed parts back into text and
 * stores that text in the same view state entry, and its setter fills the boxes from a date
 * string. The public option fields must be set before child controls are created, because they
 * decide which boxes and validators exist.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Configuration;
using System.Collections.Specialized;
using System.Xml.Schema;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Xml.Serialization;
using FreeTextBoxControls;

namespace RenroRex.Utils.Controls
{
    public class DateBox : Control, INamingContainer, IPostBackDataHandler
    {
        private TextBox year;
        private TextBox month;
        private TextBox day;

        /// <summary>
        /// These two are created only when Time is true during CreateChildControls, so they stay
        /// null otherwise; every place that reads them checks Time first.
        /// </summary>
        private TextBox hours;
        private TextBox minutes;

        /// <summary>
        /// A text box hidden by style, whose text starts as the control's ClientID. It is the
        /// target of the date CustomValidator, and its client ID is passed to the calendar scripts.
        /// </summary>
        private TextBox hidden;
        /// <summary>
        /// Starts as "false"; any other value makes the SelectedValue getter wipe the stored value
        /// before it rereads the boxes.
        /// </summary>
        private HtmlInputHidden clear;
        
        private LinkButton showcal;
        private LinkButton clearcal;

        /// <summary>
        /// These options are read in CreateChildControls, so changing them afterwards does not add
        /// or remove boxes or validators.
        /// </summary>
        public bool Mandatory = false;
        public string MandatoryErrorMessage = "Configurar propriedade MandatoryErrorMessage do campo de data:";
        public string BadDateErrorMessage = "Configurar propriedade BadDateErrorMessage do campo de data:";
        public bool Time = false;
        public bool AutoFill = false;

        public string FieldLabel;

        /// <summary>
        /// Written by the SelectedValue setter and by validateDate; the getter uses its own local
        /// variable instead.
        /// </summary>
        private DateTime date;

        public string SelectedValue
		{
            get
            {
                // The rebuilt text is stored under the view state key ID + "", where a null ID
                // gives the key "". Later reads and CreateChildControls see the same value.
                try
                {
                    if (clear.Value != "false")
                        ViewState[ID + ""] = "";

                    // The value is rebuilt only when all three date boxes have text. Otherwise the
                    // previously stored value is returned, which may just have been cleared above.
                    if (year.Text.Length > 0 && month.Text.Length > 0 && day.Text.Length > 0)
                    {
                        DateTime date;

                        try
                        {
                            // Empty hour or minute boxes count as 0. The DateTime is built only to
                            // check that the parts form a real date: for example, 2023/2/30
                            // throws, and the getter returns "" without touching view state.
                            if (Time)
                            {
                                date = new DateTime(int.Parse(year.Text),
                                    int.Parse(month.Text),
                                    int.Parse(day.Text),
                                    hours.Text.Length > 0 ? int.Parse(hours.Text) : 0,
                                    minutes.Text.Length > 0 ? int.Parse(minutes.Text) : 0,
                                    0);
                            }
                            else
                            {
                                date = new DateTime(int.Parse(year.Text),
                                    int.Parse(month.Text),
                                    int.Parse(day.Text),
                                    0,0,0);
                            }
                            
                        }
                        catch
                        {
                            return "";
                        }

                        // The stored text keeps the digits as typed, not the DateTime's
                        // formatting. Year "2024", month "3" and day "7" give "2024-3-7"; with
                        // Time, an hours box of "9" and an empty minute box give "2024-3-7
                        // 9:00:00".
                        if (Time)
                            ViewState[ID + ""] = year.Text + "-" + month.Text + "-" + day.Text + " "
                                + (hours.Text.Length > 0 ? hours.Text : "00") + ":"
                                + (minutes.Text.Length > 0 ? minutes.Text : "00") + ":00";
                        else
                            ViewState[ID + ""] = year.Text + "-" + month.Text + "-" + day.Text;

                        return ViewState[ID + ""] + "";
                    }

                    return ViewState[ID + ""] + "";
                }
                catch
                {
                    // Any other exception, such as reading boxes that were never created, falls
                    // back to the stored value, and + "" turns a missing entry into "".
                    return ViewState[ID + ""] + "";
                }
            }
            set
            {
                try
                {
                    // DateTime.Parse uses the current culture, and view state gets date.ToString()
                    // in that culture's format rather than the year-month-day form the getter
                    // writes. View state is set before the boxes, so if the boxes do not exist yet
                    // the value is still stored and CreateChildControls fills them from it later.
                    // Any parse failure leaves everything unchanged.
                    date = DateTime.Parse(value);

                    ViewState[ID + ""] = date.ToString();

                    year.Text = date.Year.ToString();
                    month.Text = date.Month.ToString();
                    day.Text = date.Day.ToString();

                    if( Time )
                    {
                        hours.Text = date.TimeOfDay.Hours.ToString();
                        minutes.Text = date.TimeOfDay.Minutes.ToString();
                    }
                    
                }
                catch
                {

                }
            }
		}

        /// <summary>
        /// Builds the child controls in a fixed order and pre-fills them; Time, AutoFill, Mandatory
        /// and the message fields must already be set.
        /// </summary>
        protected override void CreateChildControls()
        {
            year = new TextBox();
            year.MaxLength = 4;
            year.ID = "year";
            
            month = new TextBox();
            month.ID = "month";
            month.MaxLength = 2;

            day = new TextBox();
            day.MaxLength = 2;
            day.ID = "day";

            clear = new HtmlInputHidden();
            clear.ID = "clear";
            clear.Value = "false";

            if (Time)
            {
                hours = new TextBox();
                hours.ID = "hour";
                hours.MaxLength = 2;
                minutes = new TextBox();
                minutes.MaxLength = 2;
                minutes.ID = "minute";
            }

            showcal = new LinkButton();
            clearcal = new LinkButton();

            hidden = new TextBox();
            hidden.Style["display"] = "none";
            hidden.ID = "full";
            // Starting the text at the ClientID gives the validated box a non-empty value, since
            // ASP.NET skips a CustomValidator's checks on empty input unless ValidateEmptyText is
            // set.
            hidden.Text = ClientID;

            // These buttons can be clicked without triggering page validation.
            showcal.CausesValidation = false;
            clearcal.CausesValidation = false;

            try
            {
                DateTime date;

                // The boxes are filled from a non-blank stored value, or else from the current
                // time when AutoFill is set. Otherwise DateTime.Parse("") throws a
                // FormatException, the empty catch swallows it, and the boxes stay blank.
                if (ViewState[ID] != null && (ViewState[ID] + "").Trim().Length != 0)
                    date = DateTime.Parse(ViewState[ID + ""] + "");
                else if (AutoFill)
                    date = DateTime.Now;
                else
                    date = DateTime.Parse("");

                year.Text = date.Year.ToString();
                month.Text = date.Month.ToString();
                day.Text = date.Day.ToString();

                if (Time)
                {
                    hours.Text = date.TimeOfDay.Hours.ToString();
                    minutes.Text = date.TimeOfDay.Minutes.ToString();
                }
            }
            catch
            {

            }

            // The image paths are prefixed with the VirtualDir app setting; String.Format writes a
            // missing setting as an empty string, which gives a relative path.
            showcal.Text = string.Format("<img src=\"{0}images/backoffice/calendar.gif\" border=\"0\">", ConfigurationManager.AppSettings["VirtualDir"]);
            clearcal.Text = string.Format("<img src=\"{0}images/backoffice/del.gif\" border=\"0\">", ConfigurationManager.AppSettings["VirtualDir"]);
            showcal.ID = "button";

            year.Width = 40;
            month.Width = 20;
            day.Width = 20;
            if (Time)
            {
                hours.Width = 20;
                minutes.Width = 20;
            }

            // Lays out one table row: year / month / day with the clear flag, the optional hour :
            // minute pair, the clear button, and then the hidden box with the calendar button.
            Controls.Add(new LiteralControl("<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\">\n"));
            Controls.Add(new LiteralControl("\t<tr>\n\t\t<td valign=\"top\">"));
            Controls.Add(year); Controls.Add(new LiteralControl("</td><td><b>/</b></td>"));
            Controls.Add(new LiteralControl("\n\t\t<td valign=\"top\">"));
            Controls.Add(month); Controls.Add(new LiteralControl("</td><td><b>/</b></td>"));
            Controls.Add(new LiteralControl("\n\t\t<td valign=\"top\">"));
            Controls.Add(day); 
            Controls.Add(clear);
            Controls.Add(new LiteralControl("</td><td>&nbsp;</td>"));
            
            if (Time)
            {
                Controls.Add(new LiteralControl("\n\t\t<td valign=\"middle\">"));
                Controls.Add(hours); Controls.Add(new LiteralControl("</td><td><b>:</b></td>"));
                Controls.Add(new LiteralControl("\n\t\t<td valign=\"middle\">"));
                Controls.Add(minutes); Controls.Add(new LiteralControl("</td>"));
            }

            Controls.Add(new LiteralControl("<td style='padding-left:5px' valign=\"middle\">"));
            Controls.Add(clearcal); Controls.Add(new LiteralControl("</td>"));
            Controls.Add(new LiteralControl("\n\t\t<td width=\"100%\" style=\"padding-left:5px;\" valign=\"middle\">"));
            Controls.Add(hidden);
            Controls.Add(showcal);
            Controls.Add(new LiteralControl("</td>\n\t</tr>\n</table>\n"));

            
            // Only the year box is required. Display None keeps the message out of the control's
            // own markup.
            if( Mandatory )
            {
                RequiredFieldValidator rfv = new RequiredFieldValidator();
                rfv.ControlToValidate = year.ID;
                rfv.Display = ValidatorDisplay.None;
                rfv.ErrorMessage = MandatoryErrorMessage;    
                Controls.Add(rfv);
            }
            
            // Checks the whole date on the client through the script function dateFieldValidator
            // and on the server through validateDate, both attached to the hidden box.
            CustomValidator cv = new CustomValidator();
            cv.EnableClientScript = true;
            cv.ClientValidationFunction = "dateFieldValidator";
            cv.ErrorMessage = BadDateErrorMessage;
            cv.Display = ValidatorDisplay.None;
            cv.ControlToValidate = hidden.ID;
            cv.ServerValidate += new ServerValidateEventHandler(validateDate);
            Controls.Add(cv);

            // Names derived from ClientID keep the iframe and the div unique when several DateBox
            // controls share a page.
            String strIframeName = ClientID + "_iframe";
            String strDivName = ClientID + "_div";

            String iframe = String.Format("<iframe class=\"clsCalendarIframe\" id=\"{0}\" name=\"{0}\"  src=\"javascript:false;\" scrolling=\"no\" frameborder=\"0\"></iframe>"
                                                    , strIframeName);

            String calendar = String.Format("<div id=\"{0}\" name=\"{0}\" style=\"position:absolute; top:25px; left:50px; padding:1px; display:none; z-index:100;\"></div>"
                                                    , strDivName);

            Controls.Add(new LiteralControl(iframe));
            Controls.Add(new LiteralControl(calendar));

            // These handlers are built after the controls were added to Controls, so
            // hidden.ClientID and showcal.ClientID already carry this container's prefix. Each
            // entry box below also calls the page script hideDIV() on focus.
            showcal.Attributes["onclick"] = String.Format("return switchDIV('{0}','{1}','{2}','{3}')", strDivName, strIframeName, hidden.ClientID, showcal.ClientID);
            clearcal.Attributes["onclick"] = String.Format("return clearCalendar('{0}')", hidden.ClientID);

            year.Attributes["onfocus"] = "hideDIV();";
            month.Attributes["onfocus"] = "hideDIV();";
            day.Attributes["onfocus"] = "hideDIV();";
            
            if (Time)
            {
                hours.Attributes["onfocus"] = "hideDIV();";
                minutes.Attributes["onfocus"] = "hideDIV();";
            }
        }

        /// <summary>
        /// Server check for the CustomValidator. All boxes empty counts as valid, which leaves
        /// emptiness to the Mandatory validator. Otherwise the parts must build a DateTime, with
        /// empty hour or minute boxes read as 0; a non-number or an out-of-range part such as month
        /// 13 throws and marks the input invalid. IsValid is set only to false here, so success
        /// keeps its default of true.
        /// </summary>
        protected void validateDate(object source, ServerValidateEventArgs e)
        {
            if (year.Text.Length == 0 && month.Text.Length == 0 && day.Text.Length == 0 && (!Time || Time && hours.Text.Length == 0 && minutes.Text.Length == 0))
            {
                e.IsValid = true;
            }
            else
            {
                try
                {
                    if (Time)
                        date = new DateTime(int.Parse(year.Text),
                            int.Parse(month.Text),
                            int.Parse(day.Text),
                            int.Parse(hours.Text.Length == 0 ? "0" : hours.Text),
                            int.Parse(minutes.Text.Length == 0 ? "0" : minutes.Text),
                            0);
                    else
                        date = new DateTime(int.Parse(year.Text),
                            int.Parse(month.Text),
                            int.Parse(day.Text)
                            );
                }
                catch (Exception)
                {
                    e.IsValid = false;
                }
            }
        }

        public void RaisePostDataChangedEvent()
        {
        }

        /// <summary>
        /// Returning false means ASP.NET never calls RaisePostDataChangedEvent; posted values reach
        /// the child text boxes through their own post data handling.
        /// </summary>
        public bool LoadPostData(String postDataKey, NameValueCollection postCollection)
        {
            return false;
        }
    }
}

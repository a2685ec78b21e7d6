/*
 * Drives the example page over HTTP through Site, reading the result back from the status label,
 * the rendered list and the files in example/Web/files/docs. SaveNew creates a row with an
 * uploaded image, and Item finds that row's id in the list, so the edit and remove tests act on a
 * row they made themselves. DateBox and the File helpers are tested directly. The DateBox cases
 * run through Isolation in a domain of their own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.WebControls;
using RenroRex.Utils.Controls;
using Xunit;

namespace Security.Tests
{
    public class ControlsTests
    {
        /// <summary>
        /// Encodes a blank bitmap of the given size as PNG. Only the size matters: 400 by 100 lets
        /// the thumbnail test check that the 4:1 ratio is kept.
        /// </summary>
        static byte[] Png(int width, int height)
        {
            using (Bitmap image = new Bitmap(width, height))
            using (MemoryStream stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Takes alternating names and values. A null value is kept, and Site.Post then drops that
        /// field, so Form("done", null) posts the checkbox unticked.
        /// </summary>
        static Dictionary<string, string> Form(params string[] pairs)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2)
                form[pairs[i]] = pairs[i + 1];
            return form;
        }

        static string Status(string page)
        {
            // Yields an empty string when the page has no status span.
            return Regex.Match(page, "<span id=\"status\">([^<]*)</span>").Groups[1].Value;
        }

        static string Docs(string name)
        {
            return Path.Combine(Site.Folder("example/Web/files/docs"), name);
        }

        // Saves a new row through the page with an uploaded 400 by 100 image; returns the page and the file's new name.
        static string SaveNew(out string filename)
        {
            // Fetching the page first lets the post carry its hidden inputs, such as the view
            // state. The field names are DateBox's child controls prefixed with its id and "$";
            // "done" "on" ticks the checkbox and "save" names the button clicked.
            string page = Site.Post("Default.aspx", Site.Get("Default.aspx"),
                Form("made$year", "2024", "made$month", "3", "made$day", "5", "made$hour", "9", "made$minute", "7", "done", "on", "save", "Guardar"),
                "attachment$upload", "photo.png", Png(400, 100));
            // For a status such as "Guardado: 2024-3-5 9:7:00 | 1 | name.png", the third part is
            // the stored file name.
            filename = Status(page).Split('|')[2].Trim();
            return page;
        }

        static string Item(string page, string filename)
        {
            // Cuts the page just before the first link to the file, so the last ?item= link in
            // what is left belongs to the same row of the list.
            string row = page.Substring(0, page.IndexOf("/files/docs/" + filename));
            MatchCollection items = Regex.Matches(row, "Default.aspx\\?item=(\\d+)");
            return items[items.Count - 1].Groups[1].Value;
        }

        [Fact]
        public void SavingThePageStoresTheRowAndTheImageWithItsThumbnail()
        {
            string filename;
            string page = SaveNew(out filename);

            // The date comes back without leading zeros, and the ticked checkbox is stored as 1.
            Assert.StartsWith("Guardado: 2024-3-5 9:7:00 | 1 | ", Status(page));
            Assert.EndsWith(".png", filename);
            Assert.True(System.IO.File.Exists(Docs(filename)));
            // The thumbnail's name puts "_THUMBNAIL" before the dot; 400 by 100 is scaled to 100
            // by 25, keeping the 4:1 ratio.
            using (System.Drawing.Image thumbnail = System.Drawing.Image.FromFile(Docs(filename.Replace(".", "_THUMBNAIL."))))
                Assert.Equal(new Size(100, 25), thumbnail.Size);
            Assert.Contains("<a href=\"/files/docs/" + filename + "\" target=\"_blank\"><img class=\"clsThumbnail\" src=\"/files/docs/" + filename.Replace(".", "_THUMBNAIL.") + "\"", page);
        }

        [Fact]
        public void EditingFillsTheFormAndAnEmptyValueWithNoUploadDeletesTheOldFile()
        {
            string filename;
            string item = Item(SaveNew(out filename), filename);

            string page = Site.Get("Default.aspx?item=" + item);
            // The edit form shows the stored values unpadded, as "9" for the hour.
            Assert.Contains("value=\"2024\" maxlength=\"4\" name=\"made$year\"", page);
            Assert.Contains("value=\"9\" maxlength=\"2\" name=\"made$hour\"", page);
            Assert.Contains("<input id=\"done\" type=\"checkbox\" name=\"done\" checked=\"checked\" />", page);
            Assert.Contains("name=\"attachment\" value=\"" + filename + "\"", page);

            // An empty attachment value with no upload clears the file, and dropping "done"
            // unticks the checkbox, so 0 is saved and the old file is deleted from disk.
            page = Site.Post("Default.aspx?item=" + item, page, Form("attachment", "", "done", null, "save", "Guardar"), "attachment$upload", "", new byte[0]);

            Assert.Equal("Guardado: 2024-3-5 9:7:00 | 0 | ", Status(page));
            Assert.False(System.IO.File.Exists(Docs(filename)));
        }

        [Fact]
        public void RemoveDeletesTheFileAndItsThumbnail()
        {
            string filename;
            string item = Item(SaveNew(out filename), filename);

            // Only the remove button is added; all other inputs come from the fetched edit page.
            string page = Site.Post("Default.aspx?item=" + item, Site.Get("Default.aspx?item=" + item), Form("remove", "Apagar"), "attachment$upload", "", new byte[0]);

            Assert.Equal("Apagado", Status(page));
            Assert.False(System.IO.File.Exists(Docs(filename)));
            Assert.False(System.IO.File.Exists(Docs(filename.Replace(".", "_THUMBNAIL."))));
            // The row's edit link is gone from the list rendered after the delete.
            Assert.DoesNotContain("href=\"Default.aspx?item=" + item + "\"", page);
        }

        [Fact]
        public void DownloadLinkIconFollowsTheExtension()
        {
            // The extension is matched regardless of case, so "report.PDF" gets pdf.gif, while an
            // unknown extension gets unknown.gif; neither is a picture, so an icon is shown
            // instead of a thumbnail.
            foreach (string[] pair in new[] { new[] { "report.PDF", "pdf.gif" }, new[] { "notes.txt", "unknown.gif" } })
            {
                string page = Site.Post("Default.aspx", Site.Get("Default.aspx"), Form("made$year", "2024", "made$month", "3", "made$day", "5", "save", "Guardar"),
                    "attachment$upload", pair[0], new byte[] { 1, 2, 3 });
                string filename = Status(page).Split('|')[2].Trim();
                Assert.Contains("<a href=\"/files/docs/" + filename + "\" target=\"_blank\"><img src=\"/images/backoffice/" + pair[1] + "\"", page);
            }
        }

        [Fact]
        public void APostedValueIsWrittenAsTextAndAFileTheServerWouldRunIsNotStored()
        {
            string filename;
            string item = Item(SaveNew(out filename), filename);
            string page = Site.Post("Default.aspx?item=" + item, Site.Get("Default.aspx?item=" + item), Form("attachment", "a\" title=\"b"), "attachment$upload", "", new byte[0]);
            // The posted quote comes back encoded as &quot;, so the value stays inside a single
            // attribute.
            Assert.Contains("name=\"attachment\" value=\"a&quot; title=&quot;b\"", page);
            Assert.DoesNotContain("title=\"b", page);

            // A file named page.aspx is sent with the new row; the status ends with an empty name,
            // so the row is saved with no file.
            page = Site.Post("Default.aspx", Site.Get("Default.aspx"), Form("made$year", "2024", "made$month", "3", "made$day", "5", "save", "Guardar"),
                "attachment$upload", "page.aspx", new byte[] { 60, 37, 37, 62 });
            // With no hour or minute posted, the time reads 00:00:00.
            Assert.Equal("Guardado: 2024-3-5 00:00:00 | 0 | ", Status(page));
        }

        static DateBox DateBox()
        {
            // Control.FindControl calls EnsureChildControls, so after it the year, month, day,
            // hour and minute text boxes and the hidden clear field exist; without a Page parent
            // there is no naming container.
            DateBox box = new DateBox { ID = "made", Time = true, Mandatory = true };
            new Page().Controls.Add(box);
            box.FindControl("year");
            return box;
        }

        static void Type(DateBox box, string year, string month, string day, string hour, string minute)
        {
            ((TextBox)box.FindControl("year")).Text = year;
            ((TextBox)box.FindControl("month")).Text = month;
            ((TextBox)box.FindControl("day")).Text = day;
            ((TextBox)box.FindControl("hour")).Text = hour;
            ((TextBox)box.FindControl("minute")).Text = minute;
        }

        /// <summary>
        /// Validates with the first CustomValidator among the box's children; a box without one
        /// makes the test fail with this exception.
        /// </summary>
        static bool Valid(DateBox box)
        {
            foreach (Control child in box.Controls)
            {
                CustomValidator validator = child as CustomValidator;
                if (validator != null)
                {
                    validator.Validate();
                    return validator.IsValid;
                }
            }
            throw new InvalidOperationException("no date validator");
        }

        [Fact]
        public void DateBoxRules()
        {
            Isolation.InOwnDomain(DateBoxCases);
        }

        static void DateBoxCases()
        {
            DateBox box = DateBox();
            // An empty minute counts as 0, giving "9:00:00"; month 13 below is not a date, so
            // SelectedValue is empty.
            Type(box, "2024", "3", "5", "9", "");
            Assert.Equal("2024-3-5 9:00:00", box.SelectedValue);
            Type(box, "2024", "13", "5", "9", "7");
            Assert.Equal("", box.SelectedValue);

            box = DateBox();
            // Setting the value splits it into the fields, dropping leading zeros, so "05" shows
            // as "5" and "07" as "7".
            box.SelectedValue = "2024-03-05 09:07";
            Assert.Equal("5", ((TextBox)box.FindControl("day")).Text);
            Assert.Equal("7", ((TextBox)box.FindControl("minute")).Text);
            Type(box, "", "", "", "", "");
            ((System.Web.UI.HtmlControls.HtmlInputHidden)box.FindControl("clear")).Value = "true";
            Assert.Equal("", box.SelectedValue);

            box = DateBox();
            // With every field empty the box validates, although Mandatory is set; 30 February
            // fails, and 29 February 2024 at 23:59 passes because 2024 is a leap year.
            Assert.True(Valid(box));
            Type(box, "2024", "2", "30", "", "");
            Assert.False(Valid(box));
            Type(box, "2024", "2", "29", "23", "59");
            Assert.True(Valid(box));
        }

        [Fact]
        public void FileHelpers()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            // Reading a missing file gives "", and each Write returns 0 and appends its text plus
            // a newline.
            Assert.Equal("", RenroRex.Utils.File.Read(path));
            Assert.Equal(0, RenroRex.Utils.File.Write(path, "one"));
            Assert.Equal(0, RenroRex.Utils.File.Write(path, "two"));
            Assert.Equal("one" + Environment.NewLine + "two" + Environment.NewLine, RenroRex.Utils.File.Read(path));
            System.IO.File.Delete(path);

            double height, width;
            // A 100 high by 400 wide size within 200 by 200 is halved to 50 by 200. Swapping the
            // sides gives 200 by 50, so the larger side reaches the limit and the ratio is kept.
            RenroRex.Utils.File.restringirTamanhoImagem(100, 400, 200, 200, out height, out width);
            Assert.Equal(new[] { 50.0, 200.0 }, new[] { height, width });
            RenroRex.Utils.File.restringirTamanhoImagem(400, 100, 200, 200, out height, out width);
            Assert.Equal(new[] { 200.0, 50.0 }, new[] { height, width });
        }
    }
}

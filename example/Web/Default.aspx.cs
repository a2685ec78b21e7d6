/*
 * Page_Load fills the form from the example_items row named by ?item= on the first request only,
 * and keeps that row's id in ViewState["item"]. The id in ViewState is the state the handlers
 * share: Save_Click inserts when it is null and updates otherwise, and Remove_Click deletes that
 * row and clears it. Both handlers write through Execute, which opens and closes its own
 * connection. Page_PreRender runs after any click handler, so the remove button's visibility and
 * the bound list reflect the change just made.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;
using RenroRex.Utils;
using RenroRex.Utils.Controls;

namespace Example
{
    /// <summary>
    /// The host page: a form for one row of example_items (new, or the one named by ?item=) and the
    /// list of saved rows.
    /// </summary>
    public class DefaultPage : Page
    {
        protected DateBox made;
        protected RenroRex.Utils.Controls.CheckBox done;
        protected FileBox attachment;
        protected Button remove;
        protected Label status;
        protected Repeater rows;

        protected void Page_Load(object sender, EventArgs e)
        {
            // On a postback the controls already hold the posted values, and without ?item= the
            // form stays empty, as for a new row.
            if (IsPostBack || Request.QueryString["item"] == null)
                return;

            DbConnection conn = Database.DbConnectionOpen();
            try
            {
                DbCommand cmd = Database.DbCommandCreate(conn, "SELECT id, made, done, attachment FROM example_items WHERE id = @id");
                // DbToInt32 returns null for text that is not a number, such as "ten", so such an
                // id matches no row and the form stays empty.
                Database.DbParameterAdd(cmd, "@id", DbType.Int32).Value = Database.DbToInt32(Request.QueryString["item"]);
                Database.DbCommandNullValues(cmd);
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        return;
                    // The id is taken from the row read, not from the query string, so an id with
                    // no row leaves ViewState unset and the next save inserts.
                    ViewState["item"] = reader["id"];
                    // Adding "" turns a DBNull column into an empty string, which the controls
                    // take as no value.
                    made.SelectedValue = reader["made"] + "";
                    done.SelectedValue = reader["done"] + "";
                    attachment.SelectedValue = reader["attachment"] + "";
                }
            }
            finally
            {
                // Closing in finally also covers the early return when no row was read.
                conn.Close();
            }
        }

        protected void Save_Click(object sender, EventArgs e)
        {
            // IsValid is false, for example, when the date validator rejects 2024-2-30; nothing is
            // then saved and no file is stored.
            if (!IsValid)
                return;

            // The upload is handled before the SQL runs, so the column gets the name Save returns;
            // that name is empty when no file is kept.
            string filename = attachment.Save();
            string sql = ViewState["item"] == null
                ? "INSERT INTO example_items (made, done, attachment) VALUES (@made, @done, @attachment)"
                : "UPDATE example_items SET made = @made, done = @done, attachment = @attachment WHERE id = @id";
            Execute(sql, filename);
            // The three values are separated by "|", and the tests split on it to read back the
            // stored file name.
            status.Text = "Guardado: " + made.SelectedValue + " | " + done.SelectedValue + " | " + filename;
        }

        protected void Remove_Click(object sender, EventArgs e)
        {
            attachment.Delete();
            Execute("DELETE FROM example_items WHERE id = @id", null);
            // Clearing the id hides the remove button in PreRender and makes the next save insert
            // a new row.
            ViewState["item"] = null;
            status.Text = "Apagado";
        }

        void Execute(string sql, string filename)
        {
            DbConnection conn = Database.DbConnectionOpen();
            try
            {
                DbCommand cmd = Database.DbCommandCreate(conn, sql);
                // All four parameters are added whatever the statement; the INSERT simply leaves
                // @id unused.
                Database.DbParameterAdd(cmd, "@made", DbType.DateTime).Value = Database.DbToDateTime(made.SelectedValue);
                Database.DbParameterAdd(cmd, "@done", DbType.Int32).Value = Database.DbToInt32(done.SelectedValue);
                // An empty file name is stored as null rather than as an empty string.
                Database.DbParameterAdd(cmd, "@attachment", DbType.String, 100).Value = filename == "" ? null : filename;
                Database.DbParameterAdd(cmd, "@id", DbType.Int32).Value = ViewState["item"];
                Database.DbCommandNullValues(cmd);
                cmd.ExecuteNonQuery();
            }
            finally
            {
                conn.Close();
            }
        }

        // Pictures, which FileBox.Save gives a thumbnail, are listed with it; other files with their icon.
        protected static bool IsPicture(object filename)
        {
            // Adding "" lets a null or DBNull name give an empty extension and so false; ToLower
            // makes "photo.PNG" match ".png".
            return Array.IndexOf(new[] { ".jpg", ".gif", ".jpeg", ".png", ".bmp" }, Path.GetExtension(filename + "").ToLower()) > -1;
        }

        protected void Page_PreRender(object sender, EventArgs e)
        {
            remove.Visible = ViewState["item"] != null;
            rows.DataSource = Database.DbSqlDataSetOpen("SELECT id, made, done, attachment FROM example_items ORDER BY id");
            rows.DataBind();
        }
    }
}

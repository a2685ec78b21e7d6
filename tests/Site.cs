/*
 * Fetches pages from the test site as UTF-8 text and posts forms back as multipart data. Post
 * rebuilds the form from the hidden, text and ticked checkbox inputs found in the fetched page,
 * lays the test's values over them, and always appends one file part. Folder turns a path from the
 * folder four levels above the test binaries into a full path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Security.Tests
{
    /// <summary>
    /// Talks to the site that scripts/start.sh serves, as a browser does: a POST sends back the
    /// page's inputs with the test's own values over them, and the file input, empty when no file is given.
    /// </summary>
    static class Site
    {
        public const string Root = "http://127.0.0.1:8080/";

        public static string Folder(string path)
        {
            // The four ".." steps climb from the test output folder, so callers pass paths from
            // that root, such as "example/Web/files/docs".
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../..", path));
        }

        public static string Get(string path)
        {
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
                return client.DownloadString(Root + path);
        }

        public static string Post(string path, string page, Dictionary<string, string> values, string fileInput, string fileName, byte[] file)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            // Only input tags are read: unticked checkboxes and buttons are left out, so a test
            // names the button it clicks among its values.
            foreach (Match input in Regex.Matches(page, "<input [^>]*>"))
            {
                string type = Attribute(input.Value, "type");
                string name = Attribute(input.Value, "name");
                if (name != null && (type == "hidden" || type == "text" || (type == "checkbox" && input.Value.Contains("checked"))))
                    form[name] = WebUtility.HtmlDecode(Attribute(input.Value, "value") ?? (type == "checkbox" ? "on" : ""));
            }
            foreach (KeyValuePair<string, string> value in values)
            {
                // A null value removes the field, which is how a test posts a checkbox unticked.
                if (value.Value == null)
                    form.Remove(value.Key);
                else
                    form[value.Key] = value.Value;
            }

            // A GUID without hyphens makes a boundary that the field values are unlikely to
            // contain.
            string boundary = "----" + Guid.NewGuid().ToString("N");
            MemoryStream body = new MemoryStream();
            foreach (KeyValuePair<string, string> field in form)
                Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field.Key + "\"\r\n\r\n" + field.Value + "\r\n");
            // The file part is written even with an empty name and no bytes, as a browser sends an
            // empty file input.
            Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + fileInput + "\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            body.Write(file, 0, file.Length);
            Write(body, "\r\n--" + boundary + "--\r\n");

            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "multipart/form-data; boundary=" + boundary;
                return Encoding.UTF8.GetString(client.UploadData(Root + path, body.ToArray()));
            }
        }

        static string Attribute(string tag, string name)
        {
            // The attribute must follow whitespace and be double-quoted, so "type" does not match
            // inside "data-type"; the name is put into the pattern as it is.
            Match m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}

<%@ Page Language="C#" %>
<%--
    Stand-in for the portal's receiving page, which is not part of this code base. It saves the
    posted body, when it is a PDF, under the nomeFx name in App_Data/recebidos of this application,
    and replies with text that ends in "===" and the saved name; otherwise its reply contains "erro"
    and nothing is saved.
--%>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        Response.Clear();
        Response.ContentType = "text/plain";
        byte[] body = new byte[Request.InputStream.Length];
        Request.InputStream.Read(body, 0, body.Length);
        string name = System.IO.Path.GetFileName(Request.QueryString["nomeFx"] + "");

        if (name == "" || body.Length < 5 || System.Text.Encoding.ASCII.GetString(body, 0, 5) != "%PDF-")
        {
            Response.Write("erro: pedido sem nomeFx ou sem PDF");
            Response.End();
        }

        string folder = Server.MapPath("~/App_Data/recebidos");
        System.IO.Directory.CreateDirectory(folder);
        System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, name), body);
        Response.Write("Ficheiro recebido===" + name);
        Response.End();
    }
</script>

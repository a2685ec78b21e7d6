<%@ Page Language="C#" AutoEventWireup="true" Inherits="Example.DefaultPage" %>
<%@ Register TagPrefix="rr" Namespace="RenroRex.Utils.Controls" Assembly="RenroRexUtils" %>
<!DOCTYPE html>
<html>
<head>
    <title>RenroRexUtils example</title>
    <style type="text/css">.clsCalendarIframe { display: none; }</style>
    <script type="text/javascript">
        function dateBoxPart(id, name) {
            var box = document.getElementById(id + '_' + name);
            return box ? box.value : '';
        }
        // The same rule as DateBox.validateDate: an empty field passes, else the parts make a real date.
        function dateFieldValidator(source, args) {
            var id = args.Value;
            var y = dateBoxPart(id, 'year'), m = dateBoxPart(id, 'month'), d = dateBoxPart(id, 'day');
            var h = dateBoxPart(id, 'hour'), n = dateBoxPart(id, 'minute');
            var number = /^\d+$/;
            if (y + m + d + h + n == '') { args.IsValid = true; return; }
            if (!number.test(y) || !number.test(m) || !number.test(d) || (h != '' && !number.test(h)) || (n != '' && !number.test(n))) { args.IsValid = false; return; }
            var date = new Date(y, m - 1, d);
            args.IsValid = y >= 1 && date.getFullYear() == y && date.getMonth() == m - 1 && date.getDate() == d && (h == '' || h < 24) && (n == '' || n < 60);
        }
        function clearCalendar(hiddenId) {
            var id = document.getElementById(hiddenId).value;
            var names = ['year', 'month', 'day', 'hour', 'minute'];
            for (var i = 0; i < names.length; i++) {
                var box = document.getElementById(id + '_' + names[i]);
                if (box) box.value = '';
            }
            document.getElementById(id + '_clear').value = 'true';
            return false;
        }
        function switchDIV(divId, iframeId, hiddenId, buttonId) {
            var div = document.getElementById(divId);
            div.style.display = div.style.display == 'none' ? 'block' : 'none';
            return false;
        }
        function hideDIV() {
            var divs = document.querySelectorAll('div[id$="_div"]');
            for (var i = 0; i < divs.length; i++) divs[i].style.display = 'none';
        }
        function RenroRexDocumentClean(id) {
            document.getElementById(id).value = '';
        }
    </script>
</head>
<body>
    <form id="form" runat="server" enctype="multipart/form-data">
        <asp:ValidationSummary ID="summary" runat="server" />
        <p>Data: <rr:DateBox ID="made" runat="server" Time="true" Mandatory="true" MandatoryErrorMessage="A data é obrigatória." BadDateErrorMessage="A data não é válida." /></p>
        <p><rr:CheckBox ID="done" runat="server" Text="Concluído" /></p>
        <p>Ficheiro: <rr:FileBox ID="attachment" runat="server" Directory="docs" Preview="true" /></p>
        <p>
            <asp:Button ID="save" runat="server" Text="Guardar" OnClick="Save_Click" />
            <asp:Button ID="remove" runat="server" Text="Apagar" OnClick="Remove_Click" CausesValidation="false" Visible="false" />
            <asp:Label ID="status" runat="server" />
        </p>
        <table>
            <asp:Repeater ID="rows" runat="server" EnableViewState="false">
                <ItemTemplate>
                    <tr>
                        <td><a href="Default.aspx?item=<%# Eval("id") %>"><%# Eval("id") %></a></td>
                        <td><%# Eval("made") %></td>
                        <td><%# Eval("done") %></td>
                        <td><rr:FileBox ID="listed" runat="server" ReadOnly="true" Directory="docs" Preview='<%# IsPicture(Eval("attachment")) %>' SelectedValue='<%# Eval("attachment") %>' /></td>
                    </tr>
                </ItemTemplate>
            </asp:Repeater>
        </table>
    </form>
</body>
</html>

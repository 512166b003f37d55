<%@ Page Language="C#" Inherits="sysapp_GuiPlayer" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>GuiPlayer</title></head>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>

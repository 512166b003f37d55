<%@ Page Language="C#" Inherits="sysapp_qPointEditor" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>qPointEditor</title></head>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>

<%@ Page Language="C#" Inherits="sysapp_qAlarms" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>qAlarms</title></head>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>

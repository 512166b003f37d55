<%@ Page Language="C#" Inherits="sysapp_qTrends" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>qTrends</title></head>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>

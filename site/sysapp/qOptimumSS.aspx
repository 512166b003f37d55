<%@ Page Language="C#" Inherits="sysapp_qOptimumSS" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>qOptimumSS</title></head>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>

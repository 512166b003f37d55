<%@ Page Language="C#" Inherits="qSchedules" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>qSchedules</title></head>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>

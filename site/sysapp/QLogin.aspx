<%@ Page Language="C#" Inherits="sysapp_qLogin" %>
<!DOCTYPE html>
<html>
<head><title>QLogin</title></head>
<body>
    <form id="form1" runat="server" action="../wsWebUsers.asmx/getUserInfo" method="post">
        <label>User name <input type="text" name="userName" /></label>
        <label>Password <input type="password" name="password" /></label>
        <input type="submit" value="Log in" />
    </form>
</body>
</html>

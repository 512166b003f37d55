<%@ Page Language="C#" Inherits="QTrendsOther" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Trends of other sites</title></head>
<body>
    <form id="form1" runat="server">
        <asp:SqlDataSource ID="dsPoints" runat="server" ConnectionString="<%$ AppSettings:connInetTrendsOther %>"
            SelectCommand="USE InetTrendsOther SELECT DISTINCT PointID, LogicName FROM Trends ORDER BY LogicName" />
        <asp:ListBox ID="lstPoints" runat="server" SelectionMode="Multiple" DataSourceID="dsPoints" DataTextField="LogicName" DataValueField="PointID" />
        <asp:Calendar ID="calStart" runat="server" />
        <asp:DropDownList ID="lstStartYear" runat="server" AutoPostBack="true" OnSelectedIndexChanged="lstStartYear_SelectedIndexChanged" />
        <asp:DropDownList ID="lstStartHour" runat="server" />
        <asp:Calendar ID="calEnd" runat="server" />
        <asp:DropDownList ID="lstEndYear" runat="server" AutoPostBack="true" OnSelectedIndexChanged="lstEndYear_SelectedIndexChanged" />
        <asp:DropDownList ID="lstEndHour" runat="server" />
        <asp:TextBox ID="txtTimeOffset" runat="server" />
        <asp:Button ID="btnSearch" runat="server" Text="Search" OnClick="btnSearch_Click" />
        <asp:TextBox ID="txtStatus" runat="server" TextMode="MultiLine" />
        <asp:GridView ID="GridView1" runat="server" AllowSorting="true" OnSorting="GridView1_Sorting" />
    </form>
</body>
</html>

<%@ WebService Language="C#" Class="wsDdns" %>

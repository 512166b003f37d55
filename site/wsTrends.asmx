<%@ WebService Language="C#" Class="wsTrends" %>

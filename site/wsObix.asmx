<%@ WebService Language="C#" Class="wsObix" %>

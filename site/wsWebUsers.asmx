<%@ WebService Language="C#" Class="wsWebUsers" %>

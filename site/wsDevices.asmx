<%@ WebService Language="C#" Class="wsDevices" %>

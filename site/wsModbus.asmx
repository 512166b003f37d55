<%@ WebService Language="C#" Class="wsModbus" %>

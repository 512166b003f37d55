<%@ WebService Language="C#" Class="wsInetDriverService" %>

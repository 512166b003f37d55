<%@ WebService Language="C#" Class="wsSchedules" %>

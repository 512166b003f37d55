<%@ Page Language="C#" Inherits="sysapp_ddnsSubmit" %>

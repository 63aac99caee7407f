<%@ WebService Language="C#" Class="WS.GARRETRAAnalysis" %>

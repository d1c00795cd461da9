<%@ WebService Language="C#" Class="Valnovan.RemoteDesktop.PrineNexCallReceiver, ValnovanRemoteDesktop" %>

<%@ WebService Language="C#" Class="SelsaRo.AIF.MOM.MOMIntegrationPortal.MOMIntegrationPortal, SelsaRo.AIF.MOM.MOMIntegrationPortal" %>

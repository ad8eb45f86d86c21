<%@ Application Inherits="Belnetia.Pridavex.Api.WebApiApplication" Language="C#" %>

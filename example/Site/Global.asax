<%@ Application Inherits="ExampleSite.MvcApplication" Language="C#" %>

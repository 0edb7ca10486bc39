<%@ Application Language="C#" Inherits="Privobex.Example.Global" %>

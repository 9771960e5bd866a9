<%@ WebService Language="C#" Class="CryptosNS.Cryptos" %>

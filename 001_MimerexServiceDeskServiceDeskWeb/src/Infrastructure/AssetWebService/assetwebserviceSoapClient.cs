// Stand-in for the generated WCF client of the asset web service (the maker's server, contract in
// assetwebserviceSoap.cs): a plain SOAP 1.1 client of the operations the web app calls, posted to the
// AssetWebService_Url property.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Mimerex.API.Common;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.AssetWebService
{
    public class assetwebserviceSoapClient : IDisposable
    {
        private static readonly XNamespace ServiceNamespace = "http://www.mimerex.com/webservices";
        private static readonly XNamespace SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        private readonly Uri url;
        private bool opened;

        public assetwebserviceSoapClient(Uri url)
        {
            this.url = url;
        }

        /// <summary>
        /// A client of the configured asset web service; null when its URL is not set.
        /// </summary>
        public static assetwebserviceSoapClient Current
        {
            get
            {
                var url = DbProperty.AssetWebService_Url;
                return string.IsNullOrWhiteSpace(url) ? null : new assetwebserviceSoapClient(new Uri(url));
            }
        }

        public void Open()
        {
            opened = true;
        }

        /// <summary>
        /// The installer (MSI) of the named application; null when the service has none.
        /// </summary>
        public byte[] GetAppInstaller(string appName)
        {
            var result = Call("GetAppInstaller", new XElement(ServiceNamespace + "appName", appName));
            return string.IsNullOrEmpty(result?.Value) ? null : Convert.FromBase64String(result.Value);
        }

        /// <summary>
        /// Posts the operation with its parameters and gives the operation's result element.
        /// </summary>
        private XElement Call(string operation, params XElement[] parameters)
        {
            if (!opened)
            {
                throw new InvalidOperationException("The client is not open.");
            }
            var envelope = new XDocument(new XElement(SoapNamespace + "Envelope",
                new XElement(SoapNamespace + "Body", new XElement(ServiceNamespace + operation, parameters))));
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add("SOAPAction", "\"" + ServiceNamespace.NamespaceName + "/" + operation + "\"");
            var body = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
            using (var stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var answer = XDocument.Parse(reader.ReadToEnd());
                return answer.Root?.Element(SoapNamespace + "Body")?.Element(ServiceNamespace + operation + "Response")?.Element(ServiceNamespace + operation + "Result");
            }
        }

        public void Dispose()
        {
            opened = false;
        }
    }
}

// Stand-in for the WS-Management client of the Intel.Management.Wsman library (outside code that
// can't be had here): SOAP over HTTP to http://host:16992/wsman, or https://host:16993/wsman,
// with digest credentials (the logged-on user's when no user name is given), through an HTTP
// proxy when one is given. Get, Put and Invoke of a resource with selectors; a fault or an HTTP
// error comes back as a WsmanException carrying the device's message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace Intel.Management.Wsman
{
    /// <summary>
    /// Tests build these settings over again because Settings.Default is saved, so each test's
    /// values outlive it.
    /// </summary>
    public class WsmanException : Exception
    {
        public WsmanException(string message, Exception inner) : base(message, inner) {}
    }

    public class WsmanConnection
    {
        const string Soap = "http://www.w3.org/2003/05/soap-envelope";
        const string Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
        const string Wsman = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd";
        const string Transfer = "http://schemas.xmlsoap.org/ws/2004/09/transfer/";

        readonly string username, password, proxy;

        public WsmanConnection(string host, bool tls, string username, string password, string proxy)
        {
            Address = tls ? "https://" + host + ":16993/wsman" : "http://" + host + ":16992/wsman";
            this.username = username;
            this.password = password;
            this.proxy = proxy;
        }

        public string Address { get; private set; }

        /// <summary>The resource's instance.</summary>
        public XmlElement Get(string resourceUri, IDictionary<string, string> selectors)
        {
            return Send(Transfer + "Get", resourceUri, selectors, null);
        }

        /// <summary>Writes the instance made of these property values.</summary>
        public XmlElement Put(string resourceUri, IDictionary<string, string> selectors, IDictionary<string, string> values)
        {
            return Send(Transfer + "Put", resourceUri, selectors, Instance(ClassName(resourceUri), resourceUri, values));
        }

        /// <summary>
        /// Calls a method of the resource; its output element, whose ReturnValue is the device's
        /// answer. An input value that starts with '&lt;' is taken as XML (an endpoint reference).
        /// </summary>
        public XmlElement Invoke(string resourceUri, string method, IDictionary<string, string> selectors, IDictionary<string, string> input)
        {
            return Send(resourceUri + "/" + method, resourceUri, selectors, Instance(method + "_INPUT", resourceUri, input));
        }

        static string ClassName(string resourceUri)
        {
            return resourceUri.Substring(resourceUri.LastIndexOf('/') + 1);
        }

        static string Instance(string name, string resourceUri, IDictionary<string, string> values)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement element = doc.CreateElement("p", name, resourceUri);
            doc.AppendChild(element);
            if (values != null)
            {
                foreach (KeyValuePair<string, string> value in values)
                {
                    XmlElement property = doc.CreateElement("p", value.Key, resourceUri);
                    if (value.Value.StartsWith("<"))
                        property.InnerXml = value.Value;
                    else
                        property.InnerText = value.Value;
                    element.AppendChild(property);
                }
            }
            return element.OuterXml;
        }

        XmlElement Send(string action, string resourceUri, IDictionary<string, string> selectors, string body)
        {
            StringBuilder selectorSet = new StringBuilder();
            if (selectors != null && selectors.Count > 0)
            {
                selectorSet.Append("<w:SelectorSet>");
                foreach (KeyValuePair<string, string> selector in selectors)
                    selectorSet.AppendFormat("<w:Selector Name=\"{0}\">{1}</w:Selector>", selector.Key, System.Security.SecurityElement.Escape(selector.Value));
                selectorSet.Append("</w:SelectorSet>");
            }
            string envelope = string.Format(
                "<s:Envelope xmlns:s=\"{0}\" xmlns:a=\"{1}\" xmlns:w=\"{2}\"><s:Header>" +
                "<a:To>{3}</a:To><w:ResourceURI s:mustUnderstand=\"true\">{4}</w:ResourceURI>" +
                "<a:ReplyTo><a:Address>{1}/role/anonymous</a:Address></a:ReplyTo>" +
                "<a:Action s:mustUnderstand=\"true\">{5}</a:Action><a:MessageID>uuid:{6}</a:MessageID>{7}" +
                "<w:OperationTimeout>PT60S</w:OperationTimeout></s:Header><s:Body>{8}</s:Body></s:Envelope>",
                Soap, Addressing, Wsman, Address, resourceUri, action, Guid.NewGuid(), selectorSet, body);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Address);
            request.Method = "POST";
            request.ContentType = "application/soap+xml;charset=UTF-8";
            request.Timeout = 30000;
            if (string.IsNullOrEmpty(username))
            {
                request.Credentials = CredentialCache.DefaultCredentials;
            }
            else
            {
                CredentialCache cache = new CredentialCache();
                cache.Add(new Uri(Address), "Digest", new NetworkCredential(username, password));
                request.Credentials = cache;
            }
            request.Proxy = string.IsNullOrEmpty(proxy) ? null : new WebProxy("http://" + proxy);
            byte[] data = Encoding.UTF8.GetBytes(envelope);

            string reply;
            try
            {
                using (Stream s = request.GetRequestStream())
                    s.Write(data, 0, data.Length);
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    reply = reader.ReadToEnd();
            }
            catch (WebException e)
            {
                HttpWebResponse response = e.Response as HttpWebResponse;
                if (response == null)
                    throw new WsmanException(e.Message, e);
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    reply = reader.ReadToEnd();
                string fault = FaultText(reply);
                throw new WsmanException(fault ?? ((int)response.StatusCode + " " + response.StatusDescription), e);
            }
            string faultReason = FaultText(reply);
            if (faultReason != null)
                throw new WsmanException(faultReason, null);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(reply);
            XmlNode bodyNode = doc.GetElementsByTagName("Body", Soap)[0];
            return bodyNode == null ? null : bodyNode.FirstChild as XmlElement;
        }

        /// <summary>The reason of a SOAP fault in reply, or null when it is none.</summary>
        static string FaultText(string reply)
        {
            if (string.IsNullOrEmpty(reply) || reply.IndexOf("Fault", StringComparison.Ordinal) < 0)
                return null;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(reply);
                XmlNodeList faults = doc.GetElementsByTagName("Fault", Soap);
                if (faults.Count == 0)
                    return null;
                XmlNodeList text = ((XmlElement)faults[0]).GetElementsByTagName("Text", Soap);
                return text.Count > 0 ? text[0].InnerText : faults[0].InnerText;
            }
            catch (XmlException)
            {
                return null;
            }
        }
    }
}

#pragma warning disable 1591

using System.Web.Services.Protocols;

namespace Alnotor.MobileSMARTS {
    /// <summary>
    /// The binding name and namespace are part of every message; they must match the service's, or
    /// the server will not recognize the requests.
    /// </summary>
    [System.Web.Services.WebServiceBindingAttribute(Name="ManagerServiceSoap", Namespace="http://warehouse-vendor.example/EasyWarehouse")]
    public class ManagerServiceWebClient : System.Web.Services.Protocols.SoapHttpClientProtocol {
        public ManagerServiceWebClient(string protocol, string server, int port) {
            // The port is written as given; no check is made that it fits the chosen protocol.
            this.Url = string.Format("{0}://{1}:{2}/MobileSMARTS/ManagerService.asmx", protocol, server, port);
        }

        /// <summary>
        /// The first argument is the SOAPAction header value, and the two namespaces wrap the
        /// request and reply; renaming any of them breaks matching with the server.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://warehouse-vendor.example/EasyWarehouse/GetVersion", RequestNamespace="http://warehouse-vendor.example/EasyWarehouse", ResponseNamespace="http://warehouse-vendor.example/EasyWarehouse", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetVersion() {
            // Invoke returns the reply's values as an object array; element 0 holds the return
            // value, which is cast to string here.
            return ((string)(this.Invoke("GetVersion", new object[0])[0]));
        }

        /// <summary>
        /// Same pattern as GetVersion, but the call carries one argument and returns nothing.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://warehouse-vendor.example/EasyWarehouse/InitializeService", RequestNamespace="http://warehouse-vendor.example/EasyWarehouse", ResponseNamespace="http://warehouse-vendor.example/EasyWarehouse", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void InitializeService(string targ) {
            // Arguments go in the same order as the method's parameters, and with the wrapped
            // style the parameter name targ becomes the XML element name on the wire.
            this.Invoke("InitializeService", new object[] {
                        targ});
        }

        /// <summary>
        /// Takes no arguments and returns nothing; only success or a thrown error tells the caller
        /// anything.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://warehouse-vendor.example/EasyWarehouse/DisposeService", RequestNamespace="http://warehouse-vendor.example/EasyWarehouse", ResponseNamespace="http://warehouse-vendor.example/EasyWarehouse", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void DisposeService() {
            // A void call still waits for the reply, and a SOAP fault from the server surfaces as
            // a SoapException.
            this.Invoke("DisposeService", new object[0]);
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://warehouse-vendor.example/EasyWarehouse/GetServerAppInstanceInfos", RequestNamespace="http://warehouse-vendor.example/EasyWarehouse", ResponseNamespace="http://warehouse-vendor.example/EasyWarehouse", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetServerAppInstanceInfos() {
            // One string comes back for the whole server; parsing it is left to the caller.
            return ((string)(this.Invoke("GetServerAppInstanceInfos", new object[0])[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://warehouse-vendor.example/EasyWarehouse/GetServerAppInstanceById", RequestNamespace="http://warehouse-vendor.example/EasyWarehouse", ResponseNamespace="http://warehouse-vendor.example/EasyWarehouse", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetServerAppInstanceById(string id) {
            // The parameter name id becomes the request element name, so renaming it changes what
            // the server receives.
            return ((string)(this.Invoke("GetServerAppInstanceById", new object[] {
                        id})[0]));
        }

        /// <summary>
        /// The base64Binary data type carries the byte array as base64 text inside the XML reply,
        /// and it is decoded back to bytes here.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://warehouse-vendor.example/EasyWarehouse/GetServerAppDescriptionFileById", RequestNamespace="http://warehouse-vendor.example/EasyWarehouse", ResponseNamespace="http://warehouse-vendor.example/EasyWarehouse", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] GetServerAppDescriptionFileById(string id) {
            // The reply holds the file's raw bytes, cast from element 0 without any conversion.
            return ((byte[])(this.Invoke("GetServerAppDescriptionFileById", new object[] {
                        id})[0]));
        }

        /// <summary>
        /// The liveness probe: an answer within Timeout counts as success, and any failure is
        /// thrown to the caller.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://warehouse-vendor.example/EasyWarehouse/Ping", RequestNamespace="http://warehouse-vendor.example/EasyWarehouse", ResponseNamespace="http://warehouse-vendor.example/EasyWarehouse", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void Ping() {
            // MainWindow calls this on each status tick and treats a normal return as a running
            // server.
            this.Invoke("Ping", new object[0]);
        }

        /// <summary>
        /// No result comes back; an error on the server side arrives as a thrown SoapException.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://warehouse-vendor.example/EasyWarehouse/StartDataServer", RequestNamespace="http://warehouse-vendor.example/EasyWarehouse", ResponseNamespace="http://warehouse-vendor.example/EasyWarehouse", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void StartDataServer(string id) {
            this.Invoke("StartDataServer", new object[] {
                        id});
        }

        /// <summary>
        /// Like StartDataServer, this blocks until the reply arrives or Timeout expires.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://warehouse-vendor.example/EasyWarehouse/StopDataServer", RequestNamespace="http://warehouse-vendor.example/EasyWarehouse", ResponseNamespace="http://warehouse-vendor.example/EasyWarehouse", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void StopDataServer(string id) {
            this.Invoke("StopDataServer", new object[] {
                        id});
        }

        /// <summary>
        /// The id is sent as the only argument, the same way as for the data server calls.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://warehouse-vendor.example/EasyWarehouse/StartPrintServer", RequestNamespace="http://warehouse-vendor.example/EasyWarehouse", ResponseNamespace="http://warehouse-vendor.example/EasyWarehouse", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void StartPrintServer(string id) {
            this.Invoke("StartPrintServer", new object[] {
                        id});
        }

        /// <summary>
        /// Returns once the server has answered; no status is returned.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://warehouse-vendor.example/EasyWarehouse/StopPrintServer", RequestNamespace="http://warehouse-vendor.example/EasyWarehouse", ResponseNamespace="http://warehouse-vendor.example/EasyWarehouse", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void StopPrintServer(string id) {
            this.Invoke("StopPrintServer", new object[] {
                        id});
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://warehouse-vendor.example/EasyWarehouse/GetDataServerStatus", RequestNamespace="http://warehouse-vendor.example/EasyWarehouse", ResponseNamespace="http://warehouse-vendor.example/EasyWarehouse", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetDataServerStatus(string id) {
            // The status comes back as a string, which the caller must parse itself.
            return ((string)(this.Invoke("GetDataServerStatus", new object[] {
                        id})[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://warehouse-vendor.example/EasyWarehouse/GetPrintServerStatus", RequestNamespace="http://warehouse-vendor.example/EasyWarehouse", ResponseNamespace="http://warehouse-vendor.example/EasyWarehouse", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetPrintServerStatus(string id) {
            // Same transport as GetDataServerStatus, but for the print server of the given
            // database.
            return ((string)(this.Invoke("GetPrintServerStatus", new object[] {
                        id})[0]));
        }
    }
}

#pragma warning restore 1591

// Stand-in for the product's data service (DataStorage.asmx of the data server, another program of the product):
// Its default SOAP binding (the class name + "Soap", in the service namespace) is the one that Services.Core.cs calls.
// It keeps the app instance it was initialized with and answers whether it keeps one.
using System.Web.Services;

namespace Alnotor.MobileSMARTS.DataService
{
    [WebService(Namespace = "http://alnotor.ru/EasyWarehouse")]
    public class DataStorage : WebService
    {
        private static volatile string _appInstance;

        [WebMethod]
        public void InitializeService(string strAppInstance)
        {
            _appInstance = strAppInstance;
        }

        [WebMethod]
        public bool CheckConnection(string xml)
        {
            return _appInstance != null;
        }

        [WebMethod]
        public void DisposeService()
        {
            _appInstance = null;
        }
    }
}

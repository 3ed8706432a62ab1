// Stand-in for the product's update service (UpdateService.asmx of the data server, another program of the product):
// Its default SOAP binding (the class name + "Soap", in the service namespace) is the one that Services.Core.cs calls.
// It keeps the app instance it was initialized with until disposed.
using System.Web.Services;

namespace Alnotor.MobileSMARTS.DataService
{
    [WebService(Namespace = "http://alnotor.ru/EasyWarehouse")]
    public class UpdateService : WebService
    {
        private static volatile string _appInstance;

        [WebMethod]
        public void InitializeService(string strAppInstance)
        {
            _appInstance = strAppInstance;
        }

        [WebMethod]
        public void DisposeService()
        {
            _appInstance = null;
        }
    }
}

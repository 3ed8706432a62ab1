// Stand-in for the product's printing service (PrintingService.asmx of the print server, another program of the product):
// Its default SOAP binding (the class name + "Soap", in the service namespace) is the one that Services.Core.cs calls.
// It keeps the app instance it was initialized with and answers whether it keeps one.
using System.Web.Services;

namespace Alnotor.MobileSMARTS.PrintingService
{
    [WebService(Namespace = "http://alnotor.ru/EasyWarehousePrinting")]
    public class PrintingService : WebService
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
    }
}

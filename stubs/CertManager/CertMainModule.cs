// Stand-in for Alnotor.Infrastructure.CertManager.CertMainModule, the product's HTTPS certificate manager
// (another tool, not in this repository): a plain dialog naming the port.
using System;
using System.Windows;

namespace Alnotor.Infrastructure.CertManager
{
    public static class CertMainModule
    {
        public static void ShowCertModule(Guid appId, int port, Window owner)
        {
            MessageBox.Show(owner, $"Сертификат HTTPS для порта {port} настраивается отдельной программой.", "Сертификат");
        }
    }
}

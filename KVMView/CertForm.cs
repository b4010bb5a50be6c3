using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace Intel.Manageability.KVM
{
    /// <summary>
    /// Lists the current user's trusted root certificates and writes them, as PEM, to the file
    /// of trusted certificates that TLS sessions use.
    /// </summary>
    public class CertForm : Form
    {
        private ListBox certificateList = new ListBox();
        private List<X509Certificate2> certificates = new List<X509Certificate2>();

        public CertForm()
        {
            Text = "Trusted certificates";
            certificateList.Dock = DockStyle.Fill;
            Controls.Add(certificateList);
        }

        public string CertFile { get; set; }

        public void LoadStore()
        {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try {
                certificates.Clear();
                certificateList.Items.Clear();
                foreach (X509Certificate2 certificate in store.Certificates) {
                    certificates.Add(certificate);
                    certificateList.Items.Add(certificate.Subject);
                }
            }
            finally {
                store.Close();
            }
        }

        public void SaveCerts()
        {
            StringBuilder pem = new StringBuilder();
            foreach (X509Certificate2 certificate in certificates) {
                pem.AppendLine("-----BEGIN CERTIFICATE-----");
                pem.AppendLine(Convert.ToBase64String(certificate.RawData, Base64FormattingOptions.InsertLineBreaks));
                pem.AppendLine("-----END CERTIFICATE-----");
            }
            File.WriteAllText(CertFile, pem.ToString());
        }
    }
}

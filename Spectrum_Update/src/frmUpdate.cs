using System;
using System.Windows.Forms;
using GroupContentClient;

namespace Spectrum_Update
{
    public partial class frmUpdate : Form
    {
        public frmUpdate()
        {
            InitializeComponent();
        }

        // Once the window is up, updates the group content of Spectrum, the product that
        // Client.InstallContent installs for.
        private void frmUpdate_Shown(object sender, EventArgs e)
        {
            Client client = new Client("Spectrum");
            client.myGroup.ContentFetchStatusUpdate += ShowStatus;
            client.myGroup.LoadContent();
            if (client.myGroup.SelectProduct("Spectrum"))
            {
                client.FetchContent();
                client.InstallContent(false);
            }
        }

        private void ShowStatus(string Message)
        {
            lblStatus.Text = Message;
            statusStrip.Refresh();
        }
    }
}

/*
 * Modal dialog that strips the typed NIP to digits and looks it up through UslugaBIR. On success
 * the returned XML goes into XmlDoc and the dialog closes with OK. On any exception the message is
 * shown and the dialog stays open. Anuluj or Escape closes it with Cancel and leaves XmlDoc
 * unchanged.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CallaNor.GUSCustomerSite
{
    /// <summary>
    /// Okno pobierania danych podmiotu z rejestru REGON GUS na podstawie NIP
    /// </summary>
    public class PobierzGUSFrm : Form
    {
        /// <summary>
        /// Public; the tests set its Text directly.
        /// </summary>
        public TextBox txtNIP;
        private Label lblNIP;
        private Label lblKomunikat;
        private Button btnPobierz;
        private Button btnAnuluj;

        /// <summary>
        /// Dane podmiotu w formacie XML, ustawiane po poprawnym pobraniu
        /// </summary>
        public string XmlDoc;

        public PobierzGUSFrm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Zwraca same cyfry NIP, np. dla "PL 123-456-32-18" zwraca "1234563218"
        /// </summary>
        public string OczyscNip(string nip)
        {
            return Regex.Replace(nip, @"\D", string.Empty);
        }

        private void btnPobierz_Click(object sender, EventArgs e)
        {
            try
            {
                // Clears the message from an earlier failed attempt before the new request.
                lblKomunikat.Text = string.Empty;
                // XmlDoc is assigned only when the lookup returns, so a failed attempt keeps the
                // previous value.
                XmlDoc = new UslugaBIR().SzukajPoNip(OczyscNip(txtNIP.Text));
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // Okno zostaje otwarte z komunikatem usługi
                lblKomunikat.Text = ex.Message;
            }
        }

        private void InitializeComponent()
        {
            this.lblNIP = new System.Windows.Forms.Label();
            this.txtNIP = new System.Windows.Forms.TextBox();
            this.lblKomunikat = new System.Windows.Forms.Label();
            this.btnPobierz = new System.Windows.Forms.Button();
            this.btnAnuluj = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblNIP
            // 
            this.lblNIP.AutoSize = true;
            this.lblNIP.Location = new System.Drawing.Point(12, 15);
            this.lblNIP.Name = "lblNIP";
            this.lblNIP.Text = "NIP:";
            // 
            // txtNIP
            // 
            this.txtNIP.Location = new System.Drawing.Point(50, 12);
            this.txtNIP.Name = "txtNIP";
            this.txtNIP.Size = new System.Drawing.Size(298, 20);
            this.txtNIP.TabIndex = 0;
            // 
            // lblKomunikat
            // 
            this.lblKomunikat.Location = new System.Drawing.Point(12, 40);
            this.lblKomunikat.Name = "lblKomunikat";
            this.lblKomunikat.Size = new System.Drawing.Size(336, 36);
            // 
            // btnPobierz
            // 
            this.btnPobierz.Location = new System.Drawing.Point(192, 80);
            this.btnPobierz.Name = "btnPobierz";
            this.btnPobierz.Size = new System.Drawing.Size(75, 23);
            this.btnPobierz.TabIndex = 1;
            this.btnPobierz.Text = "Pobierz";
            this.btnPobierz.Click += new System.EventHandler(this.btnPobierz_Click);
            // 
            // btnAnuluj
            // 
            this.btnAnuluj.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnAnuluj.Location = new System.Drawing.Point(273, 80);
            this.btnAnuluj.Name = "btnAnuluj";
            this.btnAnuluj.Size = new System.Drawing.Size(75, 23);
            this.btnAnuluj.TabIndex = 2;
            this.btnAnuluj.Text = "Anuluj";
            // 
            // PobierzGUSFrm
            // 
            this.AcceptButton = this.btnPobierz;
            this.CancelButton = this.btnAnuluj;
            this.ClientSize = new System.Drawing.Size(360, 115);
            this.Controls.Add(this.lblNIP);
            this.Controls.Add(this.txtNIP);
            this.Controls.Add(this.lblKomunikat);
            this.Controls.Add(this.btnPobierz);
            this.Controls.Add(this.btnAnuluj);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PobierzGUSFrm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Pobierz dane z GUS";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

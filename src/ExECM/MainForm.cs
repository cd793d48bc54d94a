/*
 * Window that starts Main's ws and wss servers once it loads and stops them when it closes. For
 * each address it shows "started" when startServer returned a server and "failed" when it returned
 * null. Main is obtained through Main.getInstance with this form and the wss certificate.
 */
using DrataNor.ExECM;
using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace ExECM
{
    /// <summary>
    /// 메인 창 - ws, wss 서버를 띄우고 주소와 상태를 보여준다. 닫으면 서버를 멈춘다
    /// </summary>
    public class MainForm : Form
    {
        private Main main;
        private Label labelNonSSL;
        private Label labelSSL;

        public MainForm(X509Certificate2 cert)
        {
            this.InitializeComponent();
            this.main = Main.getInstance(this, cert);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.labelNonSSL.Text = serverText(main.startServer(false), "ws", Main.SERVER_PORT_HTTP);
            this.labelSSL.Text = serverText(main.startServer(true), "wss", Main.SERVER_PORT_HTTPS);
        }

        private static string serverText(object server, string protocol, int port)
        {
            return protocol + "://" + Main.SERVER_HOST + ":" + port + (server != null ? " : started" : " : failed");
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            main.stopServer();
            base.OnFormClosed(e);
        }

        private void InitializeComponent()
        {
            this.labelNonSSL = new Label();
            this.labelSSL = new Label();
            this.SuspendLayout();
            this.labelNonSSL.Location = new Point(12, 12);
            this.labelNonSSL.Name = "labelNonSSL";
            this.labelNonSSL.Size = new Size(300, 19);
            this.labelNonSSL.TabIndex = 0;
            this.labelSSL.Location = new Point(12, 36);
            this.labelSSL.Name = "labelSSL";
            this.labelSSL.Size = new Size(300, 19);
            this.labelSSL.TabIndex = 1;
            this.AutoScaleDimensions = new SizeF(7f, 12f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(324, 67);
            this.Controls.Add(this.labelNonSSL);
            this.Controls.Add(this.labelSSL);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "ExECM";
            this.ResumeLayout(false);
        }
    }
}

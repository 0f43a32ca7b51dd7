namespace SyveRel.Views
{
    partial class TelaInicial
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TelaInicial));
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.menuToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.loginDALDARENToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.selecionarCertificadoToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.iniciarComWindowsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pnlImage = new System.Windows.Forms.Panel();
            this.pnlScroll = new System.Windows.Forms.Panel();
            this.lblMensagens = new System.Windows.Forms.Label();
            this.lblSincing = new System.Windows.Forms.ToolStripStatusLabel();
            this.lblUserName = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.menuStrip1.SuspendLayout();
            this.pnlImage.SuspendLayout();
            this.pnlScroll.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.BackColor = System.Drawing.Color.Transparent;
            this.menuStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.menuStrip1.Size = new System.Drawing.Size(608, 24);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // menuToolStripMenuItem
            // 
            this.menuToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.loginDALDARENToolStripMenuItem,
            this.selecionarCertificadoToolStripMenuItem,
            this.iniciarComWindowsToolStripMenuItem});
            this.menuToolStripMenuItem.Name = "menuToolStripMenuItem";
            this.menuToolStripMenuItem.Size = new System.Drawing.Size(50, 20);
            this.menuToolStripMenuItem.Text = "Menu";
            // 
            // loginDALDARENToolStripMenuItem
            // 
            this.loginDALDARENToolStripMenuItem.Name = "loginDALDARENToolStripMenuItem";
            this.loginDALDARENToolStripMenuItem.Size = new System.Drawing.Size(189, 22);
            this.loginDALDARENToolStripMenuItem.Text = "Efetuar Login no ERP";
            this.loginDALDARENToolStripMenuItem.Click += new System.EventHandler(this.loginDALDARENToolStripMenuItem_Click);
            // 
            // selecionarCertificadoToolStripMenuItem
            // 
            this.selecionarCertificadoToolStripMenuItem.Name = "selecionarCertificadoToolStripMenuItem";
            this.selecionarCertificadoToolStripMenuItem.Size = new System.Drawing.Size(189, 22);
            this.selecionarCertificadoToolStripMenuItem.Text = "Selecionar Certificado";
            this.selecionarCertificadoToolStripMenuItem.Click += new System.EventHandler(this.selecionarCertificadoToolStripMenuItem_Click);
            // 
            // iniciarComWindowsToolStripMenuItem
            // 
            this.iniciarComWindowsToolStripMenuItem.Checked = true;
            this.iniciarComWindowsToolStripMenuItem.CheckOnClick = true;
            this.iniciarComWindowsToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.iniciarComWindowsToolStripMenuItem.Name = "iniciarComWindowsToolStripMenuItem";
            this.iniciarComWindowsToolStripMenuItem.Size = new System.Drawing.Size(189, 22);
            this.iniciarComWindowsToolStripMenuItem.Text = "Iniciar com Windows";
            this.iniciarComWindowsToolStripMenuItem.Click += new System.EventHandler(this.iniciarComWindowsToolStripMenuItem_Click);
            // 
            // pnlImage
            // 
            this.pnlImage.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pnlImage.Controls.Add(this.pnlScroll);
            this.pnlImage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlImage.Location = new System.Drawing.Point(0, 24);
            this.pnlImage.Name = "pnlImage";
            this.pnlImage.Size = new System.Drawing.Size(608, 311);
            this.pnlImage.TabIndex = 9;
            // 
            // pnlScroll
            // 
            this.pnlScroll.AutoScroll = true;
            this.pnlScroll.BackColor = System.Drawing.Color.Transparent;
            this.pnlScroll.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pnlScroll.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlScroll.Controls.Add(this.lblMensagens);
            this.pnlScroll.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlScroll.Location = new System.Drawing.Point(0, 0);
            this.pnlScroll.Name = "pnlScroll";
            this.pnlScroll.Size = new System.Drawing.Size(608, 311);
            this.pnlScroll.TabIndex = 8;
            // 
            // lblMensagens
            // 
            this.lblMensagens.AutoSize = true;
            this.lblMensagens.BackColor = System.Drawing.Color.Transparent;
            this.lblMensagens.Location = new System.Drawing.Point(0, 0);
            this.lblMensagens.Name = "lblMensagens";
            this.lblMensagens.Size = new System.Drawing.Size(0, 13);
            this.lblMensagens.TabIndex = 6;
            // 
            // lblSincing
            // 
            this.lblSincing.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Left;
            this.lblSincing.ForeColor = System.Drawing.SystemColors.MenuHighlight;
            this.lblSincing.Name = "lblSincing";
            this.lblSincing.Size = new System.Drawing.Size(95, 19);
            this.lblSincing.Text = "...Sincronizando";
            this.lblSincing.Visible = false;
            // 
            // lblUserName
            // 
            this.lblUserName.Name = "lblUserName";
            this.lblUserName.Size = new System.Drawing.Size(0, 17);
            // 
            // statusStrip1
            // 
            this.statusStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.lblSincing,
            this.lblUserName});
            this.statusStrip1.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.statusStrip1.Location = new System.Drawing.Point(0, 335);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.statusStrip1.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.statusStrip1.Size = new System.Drawing.Size(608, 24);
            this.statusStrip1.TabIndex = 7;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // notifyIcon
            // 
            this.notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.notifyIcon.BalloonTipText = "Sincronização Ativa";
            this.notifyIcon.BalloonTipTitle = "Assinador de NFe";
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
            this.notifyIcon.Text = "Assinador de NFe";
            this.notifyIcon.Visible = true;
            this.notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_MouseDoubleClick);
            // 
            // TelaInicial
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(608, 359);
            this.Controls.Add(this.pnlImage);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "TelaInicial";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Assinador de NFe Desktop";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.TelaInicial_FormClosing);
            this.Load += new System.EventHandler(this.TelaInicial_Load);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.pnlImage.ResumeLayout(false);
            this.pnlScroll.ResumeLayout(false);
            this.pnlScroll.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem menuToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem loginDALDARENToolStripMenuItem;
        private System.Windows.Forms.Label lblMensagens;
        private System.Windows.Forms.Panel pnlScroll;
        private System.Windows.Forms.Panel pnlImage;
        private System.Windows.Forms.ToolStripMenuItem selecionarCertificadoToolStripMenuItem;
        private System.Windows.Forms.ToolStripStatusLabel lblSincing;
        private System.Windows.Forms.ToolStripStatusLabel lblUserName;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ToolStripMenuItem iniciarComWindowsToolStripMenuItem;
    }
}

namespace NorleNix
{
    partial class NorleNix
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.TimerReq = new System.Windows.Forms.Timer(this.components);
            this.TXTEncerraTransac = new System.Windows.Forms.TextBox();
            this.TXTComandoOperador = new System.Windows.Forms.TextBox();
            this.TXTRetornaTransacao = new System.Windows.Forms.TextBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.pictureQrcode = new System.Windows.Forms.PictureBox();
            this.LBMenu = new System.Windows.Forms.Label();
            this.TXTDLL = new System.Windows.Forms.TextBox();
            this.TXTDados = new System.Windows.Forms.TextBox();
            this.LBMensagem = new System.Windows.Forms.Label();
            this.TimerFoco = new System.Windows.Forms.Timer(this.components);
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureQrcode)).BeginInit();
            this.SuspendLayout();
            // 
            // TimerReq
            // 
            this.TimerReq.Enabled = true;
            this.TimerReq.Interval = 500;
            this.TimerReq.Tick += new System.EventHandler(this.TimerReq_Tick);
            // 
            // TXTEncerraTransac
            // 
            this.TXTEncerraTransac.Location = new System.Drawing.Point(12, 378);
            this.TXTEncerraTransac.Name = "TXTEncerraTransac";
            this.TXTEncerraTransac.ReadOnly = true;
            this.TXTEncerraTransac.Size = new System.Drawing.Size(100, 20);
            this.TXTEncerraTransac.TabIndex = 3;
            this.TXTEncerraTransac.Visible = false;
            // 
            // TXTComandoOperador
            // 
            this.TXTComandoOperador.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.TXTComandoOperador.Font = new System.Drawing.Font("Microsoft Sans Serif", 15F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TXTComandoOperador.Location = new System.Drawing.Point(187, 402);
            this.TXTComandoOperador.Name = "TXTComandoOperador";
            this.TXTComandoOperador.Size = new System.Drawing.Size(512, 23);
            this.TXTComandoOperador.TabIndex = 4;
            this.TXTComandoOperador.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.TXTComandoOperador.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TXTComandoOperador_KeyPress);
            // 
            // TXTRetornaTransacao
            // 
            this.TXTRetornaTransacao.Location = new System.Drawing.Point(12, 354);
            this.TXTRetornaTransacao.Name = "TXTRetornaTransacao";
            this.TXTRetornaTransacao.ReadOnly = true;
            this.TXTRetornaTransacao.Size = new System.Drawing.Size(100, 20);
            this.TXTRetornaTransacao.TabIndex = 5;
            this.TXTRetornaTransacao.Visible = false;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.pictureQrcode);
            this.panel2.Controls.Add(this.LBMenu);
            this.panel2.Location = new System.Drawing.Point(187, 32);
            this.panel2.Name = "panel2";
            this.panel2.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.panel2.Size = new System.Drawing.Size(512, 366);
            this.panel2.TabIndex = 6;
            // 
            // pictureQrcode
            // 
            this.pictureQrcode.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pictureQrcode.BackColor = System.Drawing.Color.White;
            this.pictureQrcode.Location = new System.Drawing.Point(80, 42);
            this.pictureQrcode.Name = "pictureQrcode";
            this.pictureQrcode.Size = new System.Drawing.Size(357, 288);
            this.pictureQrcode.TabIndex = 43;
            this.pictureQrcode.TabStop = false;
            // 
            // LBMenu
            // 
            this.LBMenu.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.LBMenu.AutoSize = true;
            this.LBMenu.Font = new System.Drawing.Font("Arial", 10.5F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LBMenu.Location = new System.Drawing.Point(3, 13);
            this.LBMenu.Name = "LBMenu";
            this.LBMenu.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.LBMenu.Size = new System.Drawing.Size(0, 16);
            this.LBMenu.TabIndex = 0;
            this.LBMenu.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.LBMenu.TextChanged += new System.EventHandler(this.LBMenu_TextChanged);
            // 
            // TXTDLL
            // 
            this.TXTDLL.Location = new System.Drawing.Point(11, 403);
            this.TXTDLL.Name = "TXTDLL";
            this.TXTDLL.ReadOnly = true;
            this.TXTDLL.Size = new System.Drawing.Size(100, 20);
            this.TXTDLL.TabIndex = 7;
            this.TXTDLL.Visible = false;
            // 
            // TXTDados
            // 
            this.TXTDados.Location = new System.Drawing.Point(12, 329);
            this.TXTDados.Name = "TXTDados";
            this.TXTDados.ReadOnly = true;
            this.TXTDados.Size = new System.Drawing.Size(100, 20);
            this.TXTDados.TabIndex = 8;
            this.TXTDados.Visible = false;
            // 
            // LBMensagem
            // 
            this.LBMensagem.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.LBMensagem.Font = new System.Drawing.Font("Arial", 13F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LBMensagem.Location = new System.Drawing.Point(12, 9);
            this.LBMensagem.Name = "LBMensagem";
            this.LBMensagem.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.LBMensagem.Size = new System.Drawing.Size(861, 36);
            this.LBMensagem.TabIndex = 0;
            this.LBMensagem.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.LBMensagem.TextChanged += new System.EventHandler(this.LBMensagem_TextChanged);
            // 
            // TimerFoco
            // 
            this.TimerFoco.Enabled = true;
            this.TimerFoco.Interval = 2000;
            this.TimerFoco.Tick += new System.EventHandler(this.TimerFoco_Tick);
            // 
            // NorleNix
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.ClientSize = new System.Drawing.Size(891, 431);
            this.ControlBox = false;
            this.Controls.Add(this.LBMensagem);
            this.Controls.Add(this.TXTDados);
            this.Controls.Add(this.TXTDLL);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.TXTRetornaTransacao);
            this.Controls.Add(this.TXTComandoOperador);
            this.Controls.Add(this.TXTEncerraTransac);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NorleNix";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "NorleNix";
            this.TopMost = true;
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Load += new System.EventHandler(this.TelaTEF_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.NorleNix_KeyDown);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureQrcode)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Timer TimerReq;
        private System.Windows.Forms.TextBox TXTEncerraTransac;
        private System.Windows.Forms.TextBox TXTComandoOperador;
        private System.Windows.Forms.TextBox TXTRetornaTransacao;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Label LBMenu;
        private System.Windows.Forms.TextBox TXTDLL;
        private System.Windows.Forms.TextBox TXTDados;
        private System.Windows.Forms.PictureBox pictureQrcode;
        private System.Windows.Forms.Label LBMensagem;
        private System.Windows.Forms.Timer TimerFoco;
    }
}

namespace ClienteMiderio
{
    partial class ClienteMiderio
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
            this.pnl_ingreso = new System.Windows.Forms.Panel();
            this.pnl_sesion = new System.Windows.Forms.Panel();
            this.pnl_main = new System.Windows.Forms.Panel();
            this.lbl_cuit = new System.Windows.Forms.Label();
            this.txt_cuit = new System.Windows.Forms.TextBox();
            this.lbl_cod_pami = new System.Windows.Forms.Label();
            this.txt_cod_pami = new System.Windows.Forms.TextBox();
            this.btn_ingresar = new System.Windows.Forms.Button();
            this.btn_observador = new System.Windows.Forms.Button();
            this.btn_log = new System.Windows.Forms.Button();
            this.lbl_clave_pami = new System.Windows.Forms.Label();
            this.txt_clave_pami = new System.Windows.Forms.TextBox();
            this.btn_grabar_clave = new System.Windows.Forms.Button();
            this.tmr_pulso = new System.Windows.Forms.Timer(this.components);
            this.pnl_ingreso.SuspendLayout();
            this.pnl_sesion.SuspendLayout();
            this.pnl_main.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnl_ingreso
            // 
            this.pnl_ingreso.Controls.Add(this.lbl_cuit);
            this.pnl_ingreso.Controls.Add(this.txt_cuit);
            this.pnl_ingreso.Controls.Add(this.lbl_cod_pami);
            this.pnl_ingreso.Controls.Add(this.txt_cod_pami);
            this.pnl_ingreso.Controls.Add(this.btn_ingresar);
            this.pnl_ingreso.Location = new System.Drawing.Point(0, 0);
            this.pnl_ingreso.Name = "pnl_ingreso";
            this.pnl_ingreso.Size = new System.Drawing.Size(740, 36);
            this.pnl_ingreso.Enabled = true;
            // 
            // pnl_sesion
            // 
            this.pnl_sesion.Controls.Add(this.btn_observador);
            this.pnl_sesion.Controls.Add(this.btn_log);
            this.pnl_sesion.Controls.Add(this.lbl_clave_pami);
            this.pnl_sesion.Controls.Add(this.txt_clave_pami);
            this.pnl_sesion.Controls.Add(this.btn_grabar_clave);
            this.pnl_sesion.Location = new System.Drawing.Point(0, 36);
            this.pnl_sesion.Name = "pnl_sesion";
            this.pnl_sesion.Size = new System.Drawing.Size(740, 36);
            this.pnl_sesion.Enabled = false;
            // 
            // pnl_main
            // 
            this.pnl_main.Location = new System.Drawing.Point(0, 72);
            this.pnl_main.Name = "pnl_main";
            this.pnl_main.Size = new System.Drawing.Size(740, 488);
            this.pnl_main.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            // 
            // lbl_cuit
            // 
            this.lbl_cuit.Location = new System.Drawing.Point(8, 10);
            this.lbl_cuit.Name = "lbl_cuit";
            this.lbl_cuit.Size = new System.Drawing.Size(40, 20);
            this.lbl_cuit.TabIndex = 0;
            this.lbl_cuit.Text = "CUIT";
            // 
            // txt_cuit
            // 
            this.txt_cuit.Location = new System.Drawing.Point(50, 7);
            this.txt_cuit.Name = "txt_cuit";
            this.txt_cuit.Size = new System.Drawing.Size(110, 20);
            this.txt_cuit.TabIndex = 1;
            // 
            // lbl_cod_pami
            // 
            this.lbl_cod_pami.Location = new System.Drawing.Point(175, 10);
            this.lbl_cod_pami.Name = "lbl_cod_pami";
            this.lbl_cod_pami.Size = new System.Drawing.Size(75, 20);
            this.lbl_cod_pami.TabIndex = 2;
            this.lbl_cod_pami.Text = "Codigo PAMI";
            // 
            // txt_cod_pami
            // 
            this.txt_cod_pami.Location = new System.Drawing.Point(252, 7);
            this.txt_cod_pami.Name = "txt_cod_pami";
            this.txt_cod_pami.Size = new System.Drawing.Size(80, 20);
            this.txt_cod_pami.TabIndex = 3;
            // 
            // btn_ingresar
            // 
            this.btn_ingresar.Location = new System.Drawing.Point(345, 5);
            this.btn_ingresar.Name = "btn_ingresar";
            this.btn_ingresar.Size = new System.Drawing.Size(90, 24);
            this.btn_ingresar.TabIndex = 4;
            this.btn_ingresar.Text = "Ingresar";
            this.btn_ingresar.Click += new System.EventHandler(this.btn_ingresar_Click);
            // 
            // btn_observador
            // 
            this.btn_observador.Location = new System.Drawing.Point(8, 5);
            this.btn_observador.Name = "btn_observador";
            this.btn_observador.Size = new System.Drawing.Size(90, 24);
            this.btn_observador.TabIndex = 5;
            this.btn_observador.Text = "Observador";
            this.btn_observador.Click += new System.EventHandler(this.btn_observador_Click);
            // 
            // btn_log
            // 
            this.btn_log.Location = new System.Drawing.Point(104, 5);
            this.btn_log.Name = "btn_log";
            this.btn_log.Size = new System.Drawing.Size(110, 24);
            this.btn_log.TabIndex = 6;
            this.btn_log.Text = "Log de Actividad";
            this.btn_log.Click += new System.EventHandler(this.btn_log_Click);
            // 
            // lbl_clave_pami
            // 
            this.lbl_clave_pami.Location = new System.Drawing.Point(230, 10);
            this.lbl_clave_pami.Name = "lbl_clave_pami";
            this.lbl_clave_pami.Size = new System.Drawing.Size(95, 20);
            this.lbl_clave_pami.TabIndex = 7;
            this.lbl_clave_pami.Text = "Clave PAMI web";
            // 
            // txt_clave_pami
            // 
            this.txt_clave_pami.Location = new System.Drawing.Point(327, 7);
            this.txt_clave_pami.Name = "txt_clave_pami";
            this.txt_clave_pami.Size = new System.Drawing.Size(150, 20);
            this.txt_clave_pami.TabIndex = 8;
            // 
            // btn_grabar_clave
            // 
            this.btn_grabar_clave.Location = new System.Drawing.Point(485, 5);
            this.btn_grabar_clave.Name = "btn_grabar_clave";
            this.btn_grabar_clave.Size = new System.Drawing.Size(90, 24);
            this.btn_grabar_clave.TabIndex = 9;
            this.btn_grabar_clave.Text = "Grabar clave";
            this.btn_grabar_clave.Click += new System.EventHandler(this.btn_grabar_clave_Click);
            // 
            // tmr_pulso
            // 
            this.tmr_pulso.Interval = 60000;
            this.tmr_pulso.Tick += new System.EventHandler(this.tmr_pulso_Tick);
            // 
            // ClienteMiderio
            // 
            this.AcceptButton = this.btn_ingresar;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(740, 560);
            this.Controls.Add(this.pnl_ingreso);
            this.Controls.Add(this.pnl_sesion);
            this.Controls.Add(this.pnl_main);
            this.Name = "ClienteMiderio";
            this.Text = "Cliente de Validación";
            this.pnl_ingreso.ResumeLayout(false);
            this.pnl_ingreso.PerformLayout();
            this.pnl_sesion.ResumeLayout(false);
            this.pnl_sesion.PerformLayout();
            this.pnl_main.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel pnl_ingreso;
        private System.Windows.Forms.Panel pnl_sesion;
        private System.Windows.Forms.Panel pnl_main;
        private System.Windows.Forms.Label lbl_cuit;
        public System.Windows.Forms.TextBox txt_cuit;
        private System.Windows.Forms.Label lbl_cod_pami;
        public System.Windows.Forms.TextBox txt_cod_pami;
        public System.Windows.Forms.Button btn_ingresar;
        public System.Windows.Forms.Button btn_observador;
        public System.Windows.Forms.Button btn_log;
        private System.Windows.Forms.Label lbl_clave_pami;
        public System.Windows.Forms.TextBox txt_clave_pami;
        public System.Windows.Forms.Button btn_grabar_clave;
        private System.Windows.Forms.Timer tmr_pulso;
    }
}

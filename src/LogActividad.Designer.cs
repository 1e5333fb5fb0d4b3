namespace ClienteMiderio
{
    partial class LogActividad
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
            this.dg_log_Actividad = new System.Windows.Forms.DataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.dg_log_Actividad)).BeginInit();
            this.SuspendLayout();
            // 
            // dg_log_Actividad
            // 
            this.dg_log_Actividad.AllowUserToAddRows = false;
            this.dg_log_Actividad.AllowUserToDeleteRows = false;
            this.dg_log_Actividad.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dg_log_Actividad.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dg_log_Actividad.Location = new System.Drawing.Point(12, 12);
            this.dg_log_Actividad.Name = "dg_log_Actividad";
            this.dg_log_Actividad.Size = new System.Drawing.Size(694, 453);
            this.dg_log_Actividad.TabIndex = 5;
            // 
            // LogActividad
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(718, 477);
            this.Controls.Add(this.dg_log_Actividad);
            this.Name = "LogActividad";
            this.Text = "LogActividad";
            this.Load += new System.EventHandler(this.LogActividad_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dg_log_Actividad)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        public System.Windows.Forms.DataGridView dg_log_Actividad;
    }
}

namespace ClienteMiderio
{
    partial class Frm_Observador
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
            this.txt_observador = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // txt_observador
            // 
            this.txt_observador.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txt_observador.Multiline = true;
            this.txt_observador.Name = "txt_observador";
            this.txt_observador.ReadOnly = true;
            this.txt_observador.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txt_observador.TabIndex = 0;
            // 
            // Frm_Observador
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(718, 477);
            this.Controls.Add(this.txt_observador);
            this.Name = "Frm_Observador";
            this.Text = "Observador";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        public System.Windows.Forms.TextBox txt_observador;
    }
}

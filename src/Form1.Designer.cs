namespace Etiqueta
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.labelStatus = new System.Windows.Forms.Label();
            this.textBoxEtiqueta = new System.Windows.Forms.TextBox();
            this.buttonEnviar = new System.Windows.Forms.Button();
            this.labelEnvio = new System.Windows.Forms.Label();
            this.groupBoxDebug = new System.Windows.Forms.GroupBox();
            this.numericUpDownTx1 = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownTx2 = new System.Windows.Forms.NumericUpDown();
            this.buttonDebug = new System.Windows.Forms.Button();
            this.textBoxDebug = new System.Windows.Forms.TextBox();
            this.timerStatus = new System.Windows.Forms.Timer(this.components);
            this.groupBoxDebug.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownTx1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownTx2)).BeginInit();
            this.SuspendLayout();
            // 
            // labelStatus
            // 
            this.labelStatus.AutoSize = true;
            this.labelStatus.Location = new System.Drawing.Point(12, 9);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Text = "Instrumento desconectado";
            // 
            // textBoxEtiqueta
            // 
            this.textBoxEtiqueta.Location = new System.Drawing.Point(12, 35);
            this.textBoxEtiqueta.Multiline = true;
            this.textBoxEtiqueta.Name = "textBoxEtiqueta";
            this.textBoxEtiqueta.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxEtiqueta.Size = new System.Drawing.Size(430, 120);
            this.textBoxEtiqueta.TabIndex = 0;
            // 
            // buttonEnviar
            // 
            this.buttonEnviar.Location = new System.Drawing.Point(12, 161);
            this.buttonEnviar.Name = "buttonEnviar";
            this.buttonEnviar.Size = new System.Drawing.Size(75, 23);
            this.buttonEnviar.TabIndex = 1;
            this.buttonEnviar.Text = "Enviar";
            this.buttonEnviar.UseVisualStyleBackColor = true;
            this.buttonEnviar.Click += new System.EventHandler(this.buttonEnviar_Click);
            // 
            // labelEnvio
            // 
            this.labelEnvio.AutoSize = true;
            this.labelEnvio.Location = new System.Drawing.Point(93, 166);
            this.labelEnvio.Name = "labelEnvio";
            // 
            // groupBoxDebug
            // 
            this.groupBoxDebug.Controls.Add(this.numericUpDownTx1);
            this.groupBoxDebug.Controls.Add(this.numericUpDownTx2);
            this.groupBoxDebug.Controls.Add(this.buttonDebug);
            this.groupBoxDebug.Controls.Add(this.textBoxDebug);
            this.groupBoxDebug.Location = new System.Drawing.Point(12, 195);
            this.groupBoxDebug.Name = "groupBoxDebug";
            this.groupBoxDebug.Size = new System.Drawing.Size(430, 160);
            this.groupBoxDebug.TabIndex = 2;
            this.groupBoxDebug.TabStop = false;
            this.groupBoxDebug.Text = "Debug";
            // 
            // numericUpDownTx1
            // 
            this.numericUpDownTx1.Location = new System.Drawing.Point(6, 19);
            this.numericUpDownTx1.Maximum = new decimal(new int[] { 255, 0, 0, 0 });
            this.numericUpDownTx1.Name = "numericUpDownTx1";
            this.numericUpDownTx1.Size = new System.Drawing.Size(60, 20);
            this.numericUpDownTx1.TabIndex = 0;
            // 
            // numericUpDownTx2
            // 
            this.numericUpDownTx2.Location = new System.Drawing.Point(72, 19);
            this.numericUpDownTx2.Maximum = new decimal(new int[] { 255, 0, 0, 0 });
            this.numericUpDownTx2.Name = "numericUpDownTx2";
            this.numericUpDownTx2.Size = new System.Drawing.Size(60, 20);
            this.numericUpDownTx2.TabIndex = 1;
            // 
            // buttonDebug
            // 
            this.buttonDebug.Location = new System.Drawing.Point(138, 17);
            this.buttonDebug.Name = "buttonDebug";
            this.buttonDebug.Size = new System.Drawing.Size(75, 23);
            this.buttonDebug.TabIndex = 2;
            this.buttonDebug.Text = "Debug";
            this.buttonDebug.UseVisualStyleBackColor = true;
            this.buttonDebug.Click += new System.EventHandler(this.buttonDebug_Click);
            // 
            // textBoxDebug
            // 
            this.textBoxDebug.Location = new System.Drawing.Point(6, 46);
            this.textBoxDebug.Multiline = true;
            this.textBoxDebug.Name = "textBoxDebug";
            this.textBoxDebug.ReadOnly = true;
            this.textBoxDebug.Size = new System.Drawing.Size(418, 108);
            this.textBoxDebug.TabIndex = 3;
            // 
            // timerStatus
            // 
            this.timerStatus.Enabled = true;
            this.timerStatus.Interval = 1000;
            this.timerStatus.Tick += new System.EventHandler(this.timerStatus_Tick);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(454, 367);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.textBoxEtiqueta);
            this.Controls.Add(this.buttonEnviar);
            this.Controls.Add(this.labelEnvio);
            this.Controls.Add(this.groupBoxDebug);
            this.Name = "Form1";
            this.Text = "Etiqueta";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.groupBoxDebug.ResumeLayout(false);
            this.groupBoxDebug.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownTx1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownTx2)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label labelStatus;
        private System.Windows.Forms.TextBox textBoxEtiqueta;
        private System.Windows.Forms.Button buttonEnviar;
        private System.Windows.Forms.Label labelEnvio;
        private System.Windows.Forms.GroupBox groupBoxDebug;
        private System.Windows.Forms.NumericUpDown numericUpDownTx1;
        private System.Windows.Forms.NumericUpDown numericUpDownTx2;
        private System.Windows.Forms.Button buttonDebug;
        private System.Windows.Forms.TextBox textBoxDebug;
        private System.Windows.Forms.Timer timerStatus;
    }
}

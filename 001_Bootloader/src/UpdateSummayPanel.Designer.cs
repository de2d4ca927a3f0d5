namespace KWL_Update
{
    partial class UpdateSummayPanel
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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.LBX_FirmwareNachher = new System.Windows.Forms.ListBox();
            this.LBL_FirmwareNachher = new System.Windows.Forms.Label();
            this.LBX_FirmwareVorher = new System.Windows.Forms.ListBox();
            this.LBL_FirmwareVorher = new System.Windows.Forms.Label();
            this.LBL_UpdateAbgeschlossen = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.BackColor = System.Drawing.Color.Transparent;
            this.splitContainer1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.IsSplitterFixed = true;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(78)))), ((int)(((byte)(78)))), ((int)(((byte)(253)))));
            this.splitContainer1.Panel1.Controls.Add(this.LBX_FirmwareNachher);
            this.splitContainer1.Panel1.Controls.Add(this.LBL_FirmwareNachher);
            this.splitContainer1.Panel1.Controls.Add(this.LBX_FirmwareVorher);
            this.splitContainer1.Panel1.Controls.Add(this.LBL_FirmwareVorher);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(78)))), ((int)(((byte)(78)))), ((int)(((byte)(253)))));
            this.splitContainer1.Panel2.Controls.Add(this.LBL_UpdateAbgeschlossen);
            this.splitContainer1.Size = new System.Drawing.Size(500, 500);
            this.splitContainer1.SplitterDistance = 250;
            this.splitContainer1.TabIndex = 2;
            this.splitContainer1.TabStop = false;
            // 
            // LBX_FirmwareNachher
            // 
            this.LBX_FirmwareNachher.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(78)))), ((int)(((byte)(78)))), ((int)(((byte)(253)))));
            this.LBX_FirmwareNachher.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LBX_FirmwareNachher.ForeColor = System.Drawing.Color.White;
            this.LBX_FirmwareNachher.FormattingEnabled = true;
            this.LBX_FirmwareNachher.ItemHeight = 16;
            this.LBX_FirmwareNachher.Location = new System.Drawing.Point(8, 265);
            this.LBX_FirmwareNachher.Name = "LBX_FirmwareNachher";
            this.LBX_FirmwareNachher.Size = new System.Drawing.Size(242, 148);
            this.LBX_FirmwareNachher.TabIndex = 5;
            // 
            // LBL_FirmwareNachher
            // 
            this.LBL_FirmwareNachher.AutoSize = true;
            this.LBL_FirmwareNachher.Font = new System.Drawing.Font("Microsoft Sans Serif", 15F, System.Drawing.FontStyle.Bold);
            this.LBL_FirmwareNachher.ForeColor = System.Drawing.Color.White;
            this.LBL_FirmwareNachher.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.LBL_FirmwareNachher.Location = new System.Drawing.Point(13, 237);
            this.LBL_FirmwareNachher.Name = "LBL_FirmwareNachher";
            this.LBL_FirmwareNachher.Size = new System.Drawing.Size(0, 25);
            this.LBL_FirmwareNachher.TabIndex = 4;
            this.LBL_FirmwareNachher.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // LBX_FirmwareVorher
            // 
            this.LBX_FirmwareVorher.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(78)))), ((int)(((byte)(78)))), ((int)(((byte)(253)))));
            this.LBX_FirmwareVorher.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LBX_FirmwareVorher.ForeColor = System.Drawing.Color.White;
            this.LBX_FirmwareVorher.FormattingEnabled = true;
            this.LBX_FirmwareVorher.ItemHeight = 16;
            this.LBX_FirmwareVorher.Location = new System.Drawing.Point(3, 28);
            this.LBX_FirmwareVorher.Name = "LBX_FirmwareVorher";
            this.LBX_FirmwareVorher.Size = new System.Drawing.Size(242, 148);
            this.LBX_FirmwareVorher.TabIndex = 3;
            // 
            // LBL_FirmwareVorher
            // 
            this.LBL_FirmwareVorher.AutoSize = true;
            this.LBL_FirmwareVorher.Font = new System.Drawing.Font("Microsoft Sans Serif", 15F, System.Drawing.FontStyle.Bold);
            this.LBL_FirmwareVorher.ForeColor = System.Drawing.Color.White;
            this.LBL_FirmwareVorher.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.LBL_FirmwareVorher.Location = new System.Drawing.Point(3, 0);
            this.LBL_FirmwareVorher.Name = "LBL_FirmwareVorher";
            this.LBL_FirmwareVorher.Size = new System.Drawing.Size(0, 25);
            this.LBL_FirmwareVorher.TabIndex = 2;
            this.LBL_FirmwareVorher.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // LBL_UpdateAbgeschlossen
            // 
            this.LBL_UpdateAbgeschlossen.Dock = System.Windows.Forms.DockStyle.Fill;
            this.LBL_UpdateAbgeschlossen.Font = new System.Drawing.Font("Microsoft Sans Serif", 15F, System.Drawing.FontStyle.Bold);
            this.LBL_UpdateAbgeschlossen.ForeColor = System.Drawing.Color.White;
            this.LBL_UpdateAbgeschlossen.Location = new System.Drawing.Point(0, 0);
            this.LBL_UpdateAbgeschlossen.Name = "LBL_UpdateAbgeschlossen";
            this.LBL_UpdateAbgeschlossen.Size = new System.Drawing.Size(244, 498);
            this.LBL_UpdateAbgeschlossen.TabIndex = 0;
            this.LBL_UpdateAbgeschlossen.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // UpdateSummayPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.Name = "UpdateSummayPanel";
            this.Size = new System.Drawing.Size(500, 500);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.ListBox LBX_FirmwareVorher;
        private System.Windows.Forms.Label LBL_UpdateAbgeschlossen;
        private System.Windows.Forms.Label LBL_FirmwareVorher;
        private System.Windows.Forms.ListBox LBX_FirmwareNachher;
        private System.Windows.Forms.Label LBL_FirmwareNachher;
    }
}

namespace KWL_Update
{
    partial class UpdateProcessPanel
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
            this.PBR_Gesamt = new System.Windows.Forms.ProgressBar();
            this.LBL_Gesamtfortschritt = new System.Windows.Forms.Label();
            this.PBR_Schritt = new System.Windows.Forms.ProgressBar();
            this.LBL_Schrittfortschritt = new System.Windows.Forms.Label();
            this.LBL_UpdateLaeuft = new System.Windows.Forms.Label();
            this.LBX_Updateschritte = new System.Windows.Forms.ListBox();
            this.LBL_Updateschritte = new System.Windows.Forms.Label();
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
            this.splitContainer1.Panel1.Controls.Add(this.PBR_Gesamt);
            this.splitContainer1.Panel1.Controls.Add(this.LBL_Gesamtfortschritt);
            this.splitContainer1.Panel1.Controls.Add(this.PBR_Schritt);
            this.splitContainer1.Panel1.Controls.Add(this.LBL_Schrittfortschritt);
            this.splitContainer1.Panel1.Controls.Add(this.LBL_UpdateLaeuft);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(78)))), ((int)(((byte)(78)))), ((int)(((byte)(253)))));
            this.splitContainer1.Panel2.Controls.Add(this.LBX_Updateschritte);
            this.splitContainer1.Panel2.Controls.Add(this.LBL_Updateschritte);
            this.splitContainer1.Size = new System.Drawing.Size(500, 500);
            this.splitContainer1.SplitterDistance = 250;
            this.splitContainer1.TabIndex = 2;
            this.splitContainer1.TabStop = false;
            // 
            // PBR_Gesamt
            // 
            this.PBR_Gesamt.Location = new System.Drawing.Point(3, 210);
            this.PBR_Gesamt.Name = "PBR_Gesamt";
            this.PBR_Gesamt.Size = new System.Drawing.Size(242, 25);
            this.PBR_Gesamt.TabIndex = 6;
            // 
            // LBL_Gesamtfortschritt
            // 
            this.LBL_Gesamtfortschritt.AutoSize = true;
            this.LBL_Gesamtfortschritt.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LBL_Gesamtfortschritt.ForeColor = System.Drawing.Color.White;
            this.LBL_Gesamtfortschritt.Location = new System.Drawing.Point(3, 185);
            this.LBL_Gesamtfortschritt.Name = "LBL_Gesamtfortschritt";
            this.LBL_Gesamtfortschritt.Size = new System.Drawing.Size(0, 17);
            this.LBL_Gesamtfortschritt.TabIndex = 5;
            // 
            // PBR_Schritt
            // 
            this.PBR_Schritt.Location = new System.Drawing.Point(3, 130);
            this.PBR_Schritt.Name = "PBR_Schritt";
            this.PBR_Schritt.Size = new System.Drawing.Size(242, 25);
            this.PBR_Schritt.TabIndex = 4;
            // 
            // LBL_Schrittfortschritt
            // 
            this.LBL_Schrittfortschritt.AutoSize = true;
            this.LBL_Schrittfortschritt.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LBL_Schrittfortschritt.ForeColor = System.Drawing.Color.White;
            this.LBL_Schrittfortschritt.Location = new System.Drawing.Point(3, 105);
            this.LBL_Schrittfortschritt.Name = "LBL_Schrittfortschritt";
            this.LBL_Schrittfortschritt.Size = new System.Drawing.Size(0, 17);
            this.LBL_Schrittfortschritt.TabIndex = 3;
            // 
            // LBL_UpdateLaeuft
            // 
            this.LBL_UpdateLaeuft.AutoSize = true;
            this.LBL_UpdateLaeuft.Font = new System.Drawing.Font("Microsoft Sans Serif", 15F, System.Drawing.FontStyle.Bold);
            this.LBL_UpdateLaeuft.ForeColor = System.Drawing.Color.White;
            this.LBL_UpdateLaeuft.Location = new System.Drawing.Point(3, 10);
            this.LBL_UpdateLaeuft.Name = "LBL_UpdateLaeuft";
            this.LBL_UpdateLaeuft.Size = new System.Drawing.Size(0, 25);
            this.LBL_UpdateLaeuft.TabIndex = 2;
            this.LBL_UpdateLaeuft.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // LBX_Updateschritte
            // 
            this.LBX_Updateschritte.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(78)))), ((int)(((byte)(78)))), ((int)(((byte)(253)))));
            this.LBX_Updateschritte.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LBX_Updateschritte.ForeColor = System.Drawing.Color.White;
            this.LBX_Updateschritte.FormattingEnabled = true;
            this.LBX_Updateschritte.ItemHeight = 16;
            this.LBX_Updateschritte.Location = new System.Drawing.Point(3, 45);
            this.LBX_Updateschritte.Name = "LBX_Updateschritte";
            this.LBX_Updateschritte.Size = new System.Drawing.Size(242, 372);
            this.LBX_Updateschritte.TabIndex = 1;
            // 
            // LBL_Updateschritte
            // 
            this.LBL_Updateschritte.AutoSize = true;
            this.LBL_Updateschritte.Font = new System.Drawing.Font("Microsoft Sans Serif", 15F, System.Drawing.FontStyle.Bold);
            this.LBL_Updateschritte.ForeColor = System.Drawing.Color.White;
            this.LBL_Updateschritte.Location = new System.Drawing.Point(3, 10);
            this.LBL_Updateschritte.Name = "LBL_Updateschritte";
            this.LBL_Updateschritte.Size = new System.Drawing.Size(0, 25);
            this.LBL_Updateschritte.TabIndex = 0;
            this.LBL_Updateschritte.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // UpdateProcessPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.Name = "UpdateProcessPanel";
            this.Size = new System.Drawing.Size(500, 500);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.Label LBL_UpdateLaeuft;
        private System.Windows.Forms.Label LBL_Schrittfortschritt;
        private System.Windows.Forms.ProgressBar PBR_Schritt;
        private System.Windows.Forms.Label LBL_Gesamtfortschritt;
        private System.Windows.Forms.ProgressBar PBR_Gesamt;
        private System.Windows.Forms.Label LBL_Updateschritte;
        private System.Windows.Forms.ListBox LBX_Updateschritte;
    }
}

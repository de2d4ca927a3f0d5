namespace KWL_Update
{
    partial class InfoPanel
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
            this.LBL_DateiName = new System.Windows.Forms.Label();
            this.LBL_UpdateDatei = new System.Windows.Forms.Label();
            this.LBX_AnlagenInfo = new System.Windows.Forms.ListBox();
            this.LBL_Anlageninformationen = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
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
            this.splitContainer1.Panel1.Controls.Add(this.LBL_DateiName);
            this.splitContainer1.Panel1.Controls.Add(this.LBL_UpdateDatei);
            this.splitContainer1.Panel1.Controls.Add(this.LBX_AnlagenInfo);
            this.splitContainer1.Panel1.Controls.Add(this.LBL_Anlageninformationen);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(78)))), ((int)(((byte)(78)))), ((int)(((byte)(253)))));
            this.splitContainer1.Size = new System.Drawing.Size(500, 500);
            this.splitContainer1.SplitterDistance = 250;
            this.splitContainer1.TabIndex = 2;
            this.splitContainer1.TabStop = false;
            // 
            // LBL_DateiName
            // 
            this.LBL_DateiName.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LBL_DateiName.ForeColor = System.Drawing.Color.White;
            this.LBL_DateiName.Location = new System.Drawing.Point(3, 265);
            this.LBL_DateiName.Name = "LBL_DateiName";
            this.LBL_DateiName.Size = new System.Drawing.Size(242, 60);
            this.LBL_DateiName.TabIndex = 5;
            // 
            // LBL_UpdateDatei
            // 
            this.LBL_UpdateDatei.AutoSize = true;
            this.LBL_UpdateDatei.Font = new System.Drawing.Font("Microsoft Sans Serif", 15F, System.Drawing.FontStyle.Bold);
            this.LBL_UpdateDatei.ForeColor = System.Drawing.Color.White;
            this.LBL_UpdateDatei.Location = new System.Drawing.Point(3, 237);
            this.LBL_UpdateDatei.Name = "LBL_UpdateDatei";
            this.LBL_UpdateDatei.Size = new System.Drawing.Size(0, 25);
            this.LBL_UpdateDatei.TabIndex = 4;
            this.LBL_UpdateDatei.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // LBX_AnlagenInfo
            // 
            this.LBX_AnlagenInfo.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(78)))), ((int)(((byte)(78)))), ((int)(((byte)(253)))));
            this.LBX_AnlagenInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LBX_AnlagenInfo.ForeColor = System.Drawing.Color.White;
            this.LBX_AnlagenInfo.FormattingEnabled = true;
            this.LBX_AnlagenInfo.ItemHeight = 16;
            this.LBX_AnlagenInfo.Location = new System.Drawing.Point(3, 28);
            this.LBX_AnlagenInfo.Name = "LBX_AnlagenInfo";
            this.LBX_AnlagenInfo.Size = new System.Drawing.Size(242, 148);
            this.LBX_AnlagenInfo.TabIndex = 3;
            // 
            // LBL_Anlageninformationen
            // 
            this.LBL_Anlageninformationen.AutoSize = true;
            this.LBL_Anlageninformationen.Font = new System.Drawing.Font("Microsoft Sans Serif", 15F, System.Drawing.FontStyle.Bold);
            this.LBL_Anlageninformationen.ForeColor = System.Drawing.Color.White;
            this.LBL_Anlageninformationen.Location = new System.Drawing.Point(3, 0);
            this.LBL_Anlageninformationen.Name = "LBL_Anlageninformationen";
            this.LBL_Anlageninformationen.Size = new System.Drawing.Size(0, 25);
            this.LBL_Anlageninformationen.TabIndex = 2;
            this.LBL_Anlageninformationen.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // InfoPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.Name = "InfoPanel";
            this.Size = new System.Drawing.Size(500, 500);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.ListBox LBX_AnlagenInfo;
        private System.Windows.Forms.Label LBL_Anlageninformationen;
        private System.Windows.Forms.Label LBL_UpdateDatei;
        private System.Windows.Forms.Label LBL_DateiName;
    }
}

namespace KWL_Update.MessageBox
{
    partial class MessageError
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
            this.LBL_ErrorText = new System.Windows.Forms.Label();
            this.LBL_ErrorInfo = new System.Windows.Forms.Label();
            this.BTN_OK = new KWL_Update.ButtonWithoutIcon();
            this.SuspendLayout();
            // 
            // LBL_ErrorText
            // 
            this.LBL_ErrorText.Font = new System.Drawing.Font("Microsoft Sans Serif", 15F, System.Drawing.FontStyle.Bold);
            this.LBL_ErrorText.ForeColor = System.Drawing.Color.White;
            this.LBL_ErrorText.Location = new System.Drawing.Point(10, 10);
            this.LBL_ErrorText.Name = "LBL_ErrorText";
            this.LBL_ErrorText.Size = new System.Drawing.Size(380, 30);
            this.LBL_ErrorText.TabIndex = 0;
            this.LBL_ErrorText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // LBL_ErrorInfo
            // 
            this.LBL_ErrorInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LBL_ErrorInfo.ForeColor = System.Drawing.Color.White;
            this.LBL_ErrorInfo.Location = new System.Drawing.Point(10, 50);
            this.LBL_ErrorInfo.Name = "LBL_ErrorInfo";
            this.LBL_ErrorInfo.Size = new System.Drawing.Size(380, 70);
            this.LBL_ErrorInfo.TabIndex = 1;
            // 
            // BTN_OK
            // 
            this.BTN_OK.Location = new System.Drawing.Point(140, 130);
            this.BTN_OK.Name = "BTN_OK";
            this.BTN_OK.Size = new System.Drawing.Size(120, 40);
            this.BTN_OK.TabIndex = 2;
            // 
            // MessageError
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(78)))), ((int)(((byte)(78)))), ((int)(((byte)(253)))));
            this.Controls.Add(this.BTN_OK);
            this.Controls.Add(this.LBL_ErrorInfo);
            this.Controls.Add(this.LBL_ErrorText);
            this.Name = "MessageError";
            this.Size = new System.Drawing.Size(400, 180);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label LBL_ErrorText;
        private System.Windows.Forms.Label LBL_ErrorInfo;
        private KWL_Update.ButtonWithoutIcon BTN_OK;
    }
}

/*
 * A window that lists parameter transfers in an owner-drawn list view. InitTransferLog subscribes
 * to the read-done and write-done events of the given interface. Each event appends one row
 * holding a status text, the parameter ID and the parameter's values in brackets. The first column
 * is painted by hand as two icons side by side, the other columns use default drawing, and the
 * first selected row gets a Wheat background.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace TALTEDEX.Interface
{
    public class TransferLog : Form
    {
        /// <summary>
        /// Set only by InitTransferLog, so it stays null until that call.
        /// </summary>
        TALTEDEXParaInterface ParaInterface;
        TabControl TabTransfer;
        private TabPage tabPage1;
        private TabPage tabPage2;
        private ListView listViewTransmission;
        private ColumnHeader columnDirection;
        private ColumnHeader columnSuccess;
        private ColumnHeader columnParaID;
        private ColumnHeader columnValue;
        private ImageList IconImageList;
        private System.ComponentModel.IContainer components = null;

        public TransferLog()
        {
            InitializeComponent();
            // Lets the ImageIndex set on each row resolve against IconImageList, which DrawSubItem
            // also paints from.
            listViewTransmission.LargeImageList = IconImageList;
            listViewTransmission.SmallImageList = IconImageList;
            listViewTransmission.DrawItem += new DrawListViewItemEventHandler(listViewTransmission_DrawItem);
            listViewTransmission.DrawColumnHeader += new DrawListViewColumnHeaderEventHandler(listViewTransmission_DrawColumnHeader);
            listViewTransmission.DrawSubItem += new DrawListViewSubItemEventHandler(listViewTransmission_DrawSubItem);
            // With OwnerDraw on, the three handlers hooked above decide all painting of rows,
            // sub-items and headers.
            listViewTransmission.OwnerDraw = true;
        }

        void listViewTransmission_Invalidated(object sender, InvalidateEventArgs e)
        {
        }

        /// <summary>
        /// Left empty on purpose: in Details view each cell is painted in DrawSubItem instead.
        /// </summary>
        void listViewTransmission_DrawItem(object sender, DrawListViewItemEventArgs e)
        {

        }

        void listViewTransmission_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = true;
        }

        void listViewTransmission_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            // Rows default to White, and only the first entry of SelectedItems is switched to
            // Wheat.
            Color farbe = Color.White;
            if (listViewTransmission.SelectedItems.Count > 0)
            {
                if (e.Item == listViewTransmission.SelectedItems[0]) farbe = Color.Wheat;
            }
            // Assigns only when the colour differs, so repeated repaints don't reset an unchanged
            // value.
            if (e.SubItem.BackColor != farbe) e.SubItem.BackColor = farbe;
            if (e.ColumnIndex == 0)
            {
                // The icon slot is half the cell width, capped at the image width. For example, a
                // 65 px wide cell with 16 px images gives 32, capped to 16, and the second icon
                // then starts 16 px further right.
                Rectangle r = e.Bounds;
                r.Width = e.Bounds.Width / 2;
                if (r.Width > IconImageList.ImageSize.Width) r.Width = IconImageList.ImageSize.Width;
                Rectangle r2 = r;
                r2.X += r2.Width;
                // Image 2 is always drawn first, then the row's own ImageIndex, which is 0 for
                // rows added by this class.
                IconImageList.Draw(e.Graphics, r.X, r.Y, r.Width, r.Height, 2);
                IconImageList.Draw(e.Graphics, r2.X, r2.Y, r2.Width, r2.Height, e.Item.ImageIndex);
            }
            else
            {
                e.DrawDefault = true;
            }
        }

        /// <summary>
        /// Each call adds further subscriptions, so it belongs once per interface, before transfers
        /// are to be logged.
        /// </summary>
        public void InitTransferLog(TALTEDEXParaInterface HParaInterface)
        {
            this.ParaInterface = HParaInterface;
            this.ParaInterface.ParameterReadDone += new EventHandler(ParaInterface_ParameterGelesen);
            this.ParaInterface.ParameterWriteDone += new EventHandler(ParaInterface_ParameterGeschrieben);
        }

        void ParaInterface_ParameterGeschrieben(object sender, EventArgs e)
        {
            // Expects the event args to be a ParameterEventArg; pArg.Parameter is read without a
            // check.
            ParameterEventArg pArg = e as ParameterEventArg;
            ListViewItem Item = new ListViewItem();
            ListViewItem.ListViewSubItem[] SubItems = new ListViewItem.ListViewSubItem[3];
            SubItems[0] = new ListViewItem.ListViewSubItem();
            SubItems[1] = new ListViewItem.ListViewSubItem();
            SubItems[2] = new ListViewItem.ListViewSubItem();
            SubItems[0].Text = "OK!";
            SubItems[1].Text = pArg.Parameter.ParaID.ToString();
            // Values become one string, for example ["1","2"] gives "[1] [2] ".
            foreach (string s in pArg.Parameter.Values)
            {
                SubItems[2].Text += "[" + s + "] ";
            }
            // Item.Text fills column 0, which DrawSubItem paints as icons only, and the three
            // sub-items land in Success, ParaID and Value.
            Item.Text = "Test";
            Item.ImageIndex = 0;
            Item.SubItems.AddRange(SubItems);
            listViewTransmission.Items.Add(Item);
        }

        void ParaInterface_ParameterGelesen(object sender, EventArgs e)
        {
            ParameterEventArg pArg = e as ParameterEventArg;
            // Read events reuse the write handler, so both produce the same kind of row.
            ParaInterface_ParameterGeschrieben(sender, e);
        }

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

        #region Vom Windows Form-Designer generierter Code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TransferLog));
            this.TabTransfer = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.listViewTransmission = new System.Windows.Forms.ListView();
            this.columnDirection = new System.Windows.Forms.ColumnHeader();
            this.columnSuccess = new System.Windows.Forms.ColumnHeader();
            this.columnParaID = new System.Windows.Forms.ColumnHeader();
            this.columnValue = new System.Windows.Forms.ColumnHeader();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.IconImageList = new System.Windows.Forms.ImageList(this.components);
            this.TabTransfer.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.SuspendLayout();
            // 
            // TabTransfer
            // 
            this.TabTransfer.Controls.Add(this.tabPage1);
            this.TabTransfer.Controls.Add(this.tabPage2);
            this.TabTransfer.Location = new System.Drawing.Point(12, 12);
            this.TabTransfer.Name = "TabTransfer";
            this.TabTransfer.SelectedIndex = 0;
            this.TabTransfer.Size = new System.Drawing.Size(508, 242);
            this.TabTransfer.TabIndex = 0;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.listViewTransmission);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(500, 216);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "tabPage1";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // listViewTransmission
            // 
            this.listViewTransmission.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnDirection,
            this.columnSuccess,
            this.columnParaID,
            this.columnValue});
            this.listViewTransmission.Location = new System.Drawing.Point(3, 3);
            this.listViewTransmission.Name = "listViewTransmission";
            this.listViewTransmission.Size = new System.Drawing.Size(491, 210);
            this.listViewTransmission.TabIndex = 0;
            this.listViewTransmission.UseCompatibleStateImageBehavior = false;
            this.listViewTransmission.View = System.Windows.Forms.View.Details;
            // 
            // columnDirection
            // 
            this.columnDirection.Text = "Direction";
            this.columnDirection.Width = 65;
            // 
            // columnSuccess
            // 
            this.columnSuccess.Text = "Success";
            // 
            // columnParaID
            // 
            this.columnParaID.Text = "ParaID";
            // 
            // columnValue
            // 
            this.columnValue.Text = "Value";
            this.columnValue.Width = 301;
            // 
            // tabPage2
            // 
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(500, 216);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "tabPage2";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // IconImageList
            // 
            this.IconImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("IconImageList.ImageStream")));
            this.IconImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.IconImageList.Images.SetKeyName(0, "Ok.png");
            this.IconImageList.Images.SetKeyName(1, "NotOK.png");
            this.IconImageList.Images.SetKeyName(2, "RunterSchreiben.ico");
            // 
            // TransferLog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(532, 266);
            this.Controls.Add(this.TabTransfer);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "TransferLog";
            this.Text = "TransferLog";
            this.TabTransfer.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

    }
}

using System.Windows.Forms;
namespace SerialBootLoader
{
    partial class Form7
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
        protected override void Dispose( bool disposing )
        {
            if ( disposing && (components != null) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region コンポーネント デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.label6 = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.FilePath = new System.Windows.Forms.TextBox();
            this.OpenFile = new System.Windows.Forms.Button();
            this.LoadButton = new System.Windows.Forms.Button();
            this.buttonVersion = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(13, 9);
            this.label6.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(92, 12);
            this.label6.TabIndex = 23;
            this.label6.Text = "アップデートファイル";
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(11, 65);
            this.progressBar.Margin = new System.Windows.Forms.Padding(4);
            this.progressBar.MarqueeAnimationSpeed = 2000;
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(434, 31);
            this.progressBar.TabIndex = 21;
            // 
            // FilePath
            // 
            this.FilePath.Location = new System.Drawing.Point(11, 32);
            this.FilePath.Margin = new System.Windows.Forms.Padding(4);
            this.FilePath.Name = "FilePath";
            this.FilePath.Size = new System.Drawing.Size(331, 19);
            this.FilePath.TabIndex = 20;
            // 
            // OpenFile
            // 
            this.OpenFile.Location = new System.Drawing.Point(350, 26);
            this.OpenFile.Margin = new System.Windows.Forms.Padding(4);
            this.OpenFile.Name = "OpenFile";
            this.OpenFile.Size = new System.Drawing.Size(95, 31);
            this.OpenFile.TabIndex = 19;
            this.OpenFile.Text = "参照";
            this.OpenFile.UseVisualStyleBackColor = true;
            this.OpenFile.Click += new System.EventHandler(this.OpenFile_Click);
            // 
            // LoadButton
            // 
            this.LoadButton.Location = new System.Drawing.Point(321, 107);
            this.LoadButton.Margin = new System.Windows.Forms.Padding(4);
            this.LoadButton.Name = "LoadButton";
            this.LoadButton.Size = new System.Drawing.Size(124, 39);
            this.LoadButton.TabIndex = 18;
            this.LoadButton.Text = "アップデート実行";
            this.LoadButton.UseVisualStyleBackColor = true;
            this.LoadButton.Click += new System.EventHandler(this.LoadButton_Click);
            // 
            // buttonVersion
            // 
            this.buttonVersion.Location = new System.Drawing.Point(189, 107);
            this.buttonVersion.Margin = new System.Windows.Forms.Padding(4);
            this.buttonVersion.Name = "buttonVersion";
            this.buttonVersion.Size = new System.Drawing.Size(124, 39);
            this.buttonVersion.TabIndex = 24;
            this.buttonVersion.Text = "バージョン情報取得";
            this.buttonVersion.UseVisualStyleBackColor = true;
            this.buttonVersion.Click += new System.EventHandler(this.buttonVersion_Click);
            // 
            // Form7
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(460, 152);
            this.Controls.Add(this.buttonVersion);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.FilePath);
            this.Controls.Add(this.OpenFile);
            this.Controls.Add(this.LoadButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Form7";
            this.Text = "ファームウェアアップデート";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form7_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.TextBox FilePath;
        private System.Windows.Forms.Button OpenFile;
        private System.Windows.Forms.Button LoadButton;
        private Button buttonVersion;
    }
}

namespace LF2Lobby0._1._4_GUI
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
            this.setupPanel = new System.Windows.Forms.Panel();
            this.serverList = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnCreateGame = new System.Windows.Forms.Button();
            this.comboPlayers = new System.Windows.Forms.ComboBox();
            this.lblPlayers = new System.Windows.Forms.Label();
            this.txtGameName = new System.Windows.Forms.TextBox();
            this.lblGameName = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtUsername = new System.Windows.Forms.TextBox();
            this.lblUsername = new System.Windows.Forms.Label();
            this.statusPanel = new System.Windows.Forms.Panel();
            this.listBoxStatus = new System.Windows.Forms.ListBox();
            this.setupPanel.SuspendLayout();
            this.statusPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // setupPanel
            // 
            this.setupPanel.Controls.Add(this.serverList);
            this.setupPanel.Controls.Add(this.label1);
            this.setupPanel.Controls.Add(this.btnCreateGame);
            this.setupPanel.Controls.Add(this.comboPlayers);
            this.setupPanel.Controls.Add(this.lblPlayers);
            this.setupPanel.Controls.Add(this.txtGameName);
            this.setupPanel.Controls.Add(this.lblGameName);
            this.setupPanel.Controls.Add(this.txtPassword);
            this.setupPanel.Controls.Add(this.lblPassword);
            this.setupPanel.Controls.Add(this.txtUsername);
            this.setupPanel.Controls.Add(this.lblUsername);
            this.setupPanel.Location = new System.Drawing.Point(12, 12);
            this.setupPanel.Name = "setupPanel";
            this.setupPanel.Size = new System.Drawing.Size(260, 176);
            this.setupPanel.TabIndex = 9;
            // 
            // serverList
            // 
            this.serverList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.serverList.FormattingEnabled = true;
            this.serverList.Location = new System.Drawing.Point(81, 119);
            this.serverList.Name = "serverList";
            this.serverList.Size = new System.Drawing.Size(143, 21);
            this.serverList.TabIndex = 19;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(9, 125);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(38, 13);
            this.label1.TabIndex = 18;
            this.label1.Text = "Server";
            // 
            // btnCreateGame
            // 
            this.btnCreateGame.Location = new System.Drawing.Point(132, 145);
            this.btnCreateGame.Name = "btnCreateGame";
            this.btnCreateGame.Size = new System.Drawing.Size(92, 23);
            this.btnCreateGame.TabIndex = 17;
            this.btnCreateGame.Text = "Create Game";
            this.btnCreateGame.UseVisualStyleBackColor = true;
            this.btnCreateGame.Click += new System.EventHandler(this.btnCreateGame_Click);
            // 
            // comboPlayers
            // 
            this.comboPlayers.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboPlayers.FormattingEnabled = true;
            this.comboPlayers.Items.AddRange(new object[] {
            "2",
            "3",
            "4"});
            this.comboPlayers.Location = new System.Drawing.Point(81, 91);
            this.comboPlayers.Name = "comboPlayers";
            this.comboPlayers.Size = new System.Drawing.Size(143, 21);
            this.comboPlayers.TabIndex = 16;
            // 
            // lblPlayers
            // 
            this.lblPlayers.AutoSize = true;
            this.lblPlayers.Location = new System.Drawing.Point(9, 91);
            this.lblPlayers.Name = "lblPlayers";
            this.lblPlayers.Size = new System.Drawing.Size(63, 13);
            this.lblPlayers.TabIndex = 15;
            this.lblPlayers.Text = "# of Players";
            // 
            // txtGameName
            // 
            this.txtGameName.Location = new System.Drawing.Point(81, 62);
            this.txtGameName.Name = "txtGameName";
            this.txtGameName.Size = new System.Drawing.Size(143, 20);
            this.txtGameName.TabIndex = 14;
            // 
            // lblGameName
            // 
            this.lblGameName.AutoSize = true;
            this.lblGameName.Location = new System.Drawing.Point(9, 65);
            this.lblGameName.Name = "lblGameName";
            this.lblGameName.Size = new System.Drawing.Size(66, 13);
            this.lblGameName.TabIndex = 13;
            this.lblGameName.Text = "Game Name";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(81, 36);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(143, 20);
            this.txtPassword.TabIndex = 12;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(22, 39);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(53, 13);
            this.lblPassword.TabIndex = 11;
            this.lblPassword.Text = "Password";
            // 
            // txtUsername
            // 
            this.txtUsername.Location = new System.Drawing.Point(81, 10);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new System.Drawing.Size(143, 20);
            this.txtUsername.TabIndex = 10;
            // 
            // lblUsername
            // 
            this.lblUsername.AutoSize = true;
            this.lblUsername.Location = new System.Drawing.Point(20, 13);
            this.lblUsername.Name = "lblUsername";
            this.lblUsername.Size = new System.Drawing.Size(55, 13);
            this.lblUsername.TabIndex = 9;
            this.lblUsername.Text = "Username";
            // 
            // statusPanel
            // 
            this.statusPanel.Controls.Add(this.listBoxStatus);
            this.statusPanel.Location = new System.Drawing.Point(278, 12);
            this.statusPanel.Name = "statusPanel";
            this.statusPanel.Size = new System.Drawing.Size(360, 176);
            this.statusPanel.TabIndex = 10;
            // 
            // listBoxStatus
            // 
            this.listBoxStatus.FormattingEnabled = true;
            this.listBoxStatus.Location = new System.Drawing.Point(3, 3);
            this.listBoxStatus.Name = "listBoxStatus";
            this.listBoxStatus.Size = new System.Drawing.Size(354, 173);
            this.listBoxStatus.TabIndex = 0;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(650, 200);
            this.Controls.Add(this.statusPanel);
            this.Controls.Add(this.setupPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "Form1";
            this.Text = "Little Fighter 2 Lobby (Lite) - By Solvetia";
            this.setupPanel.ResumeLayout(false);
            this.setupPanel.PerformLayout();
            this.statusPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
        private System.Windows.Forms.Panel setupPanel;
        private System.Windows.Forms.Button btnCreateGame;
        private System.Windows.Forms.ComboBox comboPlayers;
        private System.Windows.Forms.Label lblPlayers;
        private System.Windows.Forms.TextBox txtGameName;
        private System.Windows.Forms.Label lblGameName;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox txtUsername;
        private System.Windows.Forms.Label lblUsername;
        private System.Windows.Forms.Panel statusPanel;
        private System.Windows.Forms.ListBox listBoxStatus;
        private System.Windows.Forms.ComboBox serverList;
        private System.Windows.Forms.Label label1;
    }
}

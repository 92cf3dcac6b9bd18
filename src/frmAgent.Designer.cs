using System.Drawing;

namespace LiveAgent;

partial class frmAgent
{
    /// <summary>
    ///  Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    ///  Clean up any resources being used.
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
    ///  Required method for Designer support - do not modify
    ///  the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        lblSessionId = new Label();
        txtSessionId = new TextBox();
        lblMagicWord = new Label();
        txtMagicWord = new TextBox();
        lblGuestName = new Label();
        txtGuestName = new TextBox();
        lblSecurityMode = new Label();
        cmbSecurityMode = new ComboBox();
        lblCredential = new Label();
        txtCredential = new TextBox();
        btnJoin = new Button();
        lstLog = new ListBox();
        SuspendLayout();
        // 
        // lblSessionId
        // 
        lblSessionId.AutoSize = true;
        lblSessionId.Location = new Point(12, 15);
        lblSessionId.Name = "lblSessionId";
        lblSessionId.TabIndex = 0;
        lblSessionId.Text = "Session id";
        // 
        // txtSessionId
        // 
        txtSessionId.Location = new Point(140, 12);
        txtSessionId.Name = "txtSessionId";
        txtSessionId.Size = new Size(240, 23);
        txtSessionId.TabIndex = 1;
        // 
        // lblMagicWord
        // 
        lblMagicWord.AutoSize = true;
        lblMagicWord.Location = new Point(12, 44);
        lblMagicWord.Name = "lblMagicWord";
        lblMagicWord.TabIndex = 2;
        lblMagicWord.Text = "Magic word";
        // 
        // txtMagicWord
        // 
        txtMagicWord.Location = new Point(140, 41);
        txtMagicWord.Name = "txtMagicWord";
        txtMagicWord.Size = new Size(240, 23);
        txtMagicWord.TabIndex = 3;
        // 
        // lblGuestName
        // 
        lblGuestName.AutoSize = true;
        lblGuestName.Location = new Point(12, 73);
        lblGuestName.Name = "lblGuestName";
        lblGuestName.TabIndex = 4;
        lblGuestName.Text = "Guest name";
        // 
        // txtGuestName
        // 
        txtGuestName.Location = new Point(140, 70);
        txtGuestName.Name = "txtGuestName";
        txtGuestName.Size = new Size(240, 23);
        txtGuestName.TabIndex = 5;
        // 
        // lblSecurityMode
        // 
        lblSecurityMode.AutoSize = true;
        lblSecurityMode.Location = new Point(12, 102);
        lblSecurityMode.Name = "lblSecurityMode";
        lblSecurityMode.TabIndex = 6;
        lblSecurityMode.Text = "Security mode";
        // 
        // cmbSecurityMode
        // 
        cmbSecurityMode.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbSecurityMode.Items.AddRange(new object[] { "Open", "PIN", "Password", "Access List" });
        cmbSecurityMode.Location = new Point(140, 99);
        cmbSecurityMode.Name = "cmbSecurityMode";
        cmbSecurityMode.Size = new Size(240, 23);
        cmbSecurityMode.TabIndex = 7;
        // 
        // lblCredential
        // 
        lblCredential.AutoSize = true;
        lblCredential.Location = new Point(12, 131);
        lblCredential.Name = "lblCredential";
        lblCredential.TabIndex = 8;
        lblCredential.Text = "PIN or password";
        // 
        // txtCredential
        // 
        txtCredential.Location = new Point(140, 128);
        txtCredential.Name = "txtCredential";
        txtCredential.Size = new Size(240, 23);
        txtCredential.TabIndex = 9;
        txtCredential.UseSystemPasswordChar = true;
        // 
        // btnJoin
        // 
        btnJoin.Location = new Point(140, 157);
        btnJoin.Name = "btnJoin";
        btnJoin.Size = new Size(100, 27);
        btnJoin.TabIndex = 10;
        btnJoin.Text = "Join";
        btnJoin.Click += btnJoin_Click;
        // 
        // lstLog
        // 
        lstLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        lstLog.HorizontalScrollbar = true;
        lstLog.Location = new Point(12, 194);
        lstLog.Name = "lstLog";
        lstLog.Size = new Size(560, 240);
        lstLog.TabIndex = 11;
        // 
        // frmAgent
        // 
        ClientSize = new Size(584, 446);
        Controls.Add(lblSessionId);
        Controls.Add(txtSessionId);
        Controls.Add(lblMagicWord);
        Controls.Add(txtMagicWord);
        Controls.Add(lblGuestName);
        Controls.Add(txtGuestName);
        Controls.Add(lblSecurityMode);
        Controls.Add(cmbSecurityMode);
        Controls.Add(lblCredential);
        Controls.Add(txtCredential);
        Controls.Add(btnJoin);
        Controls.Add(lstLog);
        Name = "frmAgent";
        Text = "LiveAgent";
        FormClosed += frmAgent_FormClosed;
        Load += frmAgent_Load;
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion

    private Label lblSessionId;
    private TextBox txtSessionId;
    private Label lblMagicWord;
    private TextBox txtMagicWord;
    private Label lblGuestName;
    private TextBox txtGuestName;
    private Label lblSecurityMode;
    private ComboBox cmbSecurityMode;
    private Label lblCredential;
    private TextBox txtCredential;
    private Button btnJoin;
    private ListBox lstLog;
}

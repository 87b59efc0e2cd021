namespace TGSettings {

  partial class Form1 {

    private System.Windows.Forms.GroupBox groupBox1;
    private System.Windows.Forms.Label license;
    private System.Windows.Forms.Button setkey;
    private System.Windows.Forms.TextBox lickey;
    private System.Timers.Timer timer1;
    private System.Windows.Forms.Label vers;
    private System.Windows.Forms.GroupBox groupBox3;
    private System.Windows.Forms.TextBox enckey;
    private System.Windows.Forms.Label licensee;
    private System.ComponentModel.Container components = null;

    private void InitializeComponent() {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
      this.groupBox1 = new System.Windows.Forms.GroupBox();
      this.licensee = new System.Windows.Forms.Label();
      this.vers = new System.Windows.Forms.Label();
      this.lickey = new System.Windows.Forms.TextBox();
      this.setkey = new System.Windows.Forms.Button();
      this.license = new System.Windows.Forms.Label();
      this.timer1 = new System.Timers.Timer();
      this.groupBox3 = new System.Windows.Forms.GroupBox();
      this.enckey = new System.Windows.Forms.TextBox();
      this.groupBox1.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.timer1)).BeginInit();
      this.groupBox3.SuspendLayout();
      this.SuspendLayout();
      // 
      // groupBox1
      // 
      this.groupBox1.Controls.Add(this.licensee);
      this.groupBox1.Controls.Add(this.vers);
      this.groupBox1.Controls.Add(this.lickey);
      this.groupBox1.Controls.Add(this.setkey);
      this.groupBox1.Controls.Add(this.license);
      this.groupBox1.Location = new System.Drawing.Point(12, 12);
      this.groupBox1.Name = "groupBox1";
      this.groupBox1.Size = new System.Drawing.Size(420, 225);
      this.groupBox1.TabIndex = 3;
      this.groupBox1.TabStop = false;
      this.groupBox1.Text = "Registration";
      // 
      // licensee
      // 
      this.licensee.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.licensee.Location = new System.Drawing.Point(13, 63);
      this.licensee.Name = "licensee";
      this.licensee.Size = new System.Drawing.Size(390, 23);
      this.licensee.TabIndex = 3;
      this.licensee.Text = "Error getting licensee information";
      this.licensee.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // vers
      // 
      this.vers.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.vers.Location = new System.Drawing.Point(13, 16);
      this.vers.Name = "vers";
      this.vers.Size = new System.Drawing.Size(390, 23);
      this.vers.TabIndex = 2;
      this.vers.Text = "Error getting TaskGarden version";
      this.vers.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // lickey
      // 
      this.lickey.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.lickey.Location = new System.Drawing.Point(16, 98);
      this.lickey.Multiline = true;
      this.lickey.Name = "lickey";
      this.lickey.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
      this.lickey.Size = new System.Drawing.Size(387, 79);
      this.lickey.TabIndex = 0;
      this.lickey.Text = "Enter your license key here...";
      // 
      // setkey
      // 
      this.setkey.Location = new System.Drawing.Point(347, 183);
      this.setkey.Name = "setkey";
      this.setkey.Size = new System.Drawing.Size(56, 24);
      this.setkey.TabIndex = 1;
      this.setkey.Text = "Set Key";
      this.setkey.Click += new System.EventHandler(this.setkey_Click);
      // 
      // license
      // 
      this.license.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.license.Location = new System.Drawing.Point(13, 40);
      this.license.Name = "license";
      this.license.Size = new System.Drawing.Size(390, 23);
      this.license.TabIndex = 0;
      this.license.Text = "Error getting license information";
      this.license.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.license.Click += new System.EventHandler(this.license_Click);
      // 
      // timer1
      // 
      this.timer1.Enabled = true;
      this.timer1.Interval = 200D;
      this.timer1.SynchronizingObject = this;
      this.timer1.Elapsed += new System.Timers.ElapsedEventHandler(this.timer1_Elapsed);
      // 
      // groupBox3
      // 
      this.groupBox3.Controls.Add(this.enckey);
      this.groupBox3.Location = new System.Drawing.Point(12, 243);
      this.groupBox3.Name = "groupBox3";
      this.groupBox3.Size = new System.Drawing.Size(420, 124);
      this.groupBox3.TabIndex = 6;
      this.groupBox3.TabStop = false;
      this.groupBox3.Text = "Trial License Key";
      // 
      // enckey
      // 
      this.enckey.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.enckey.Location = new System.Drawing.Point(16, 26);
      this.enckey.Multiline = true;
      this.enckey.Name = "enckey";
      this.enckey.ReadOnly = true;
      this.enckey.Size = new System.Drawing.Size(387, 86);
      this.enckey.TabIndex = 0;
      this.enckey.Text = "Trial license key...";
      // 
      // Form1
      // 
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.ClientSize = new System.Drawing.Size(447, 382);
      this.Controls.Add(this.groupBox3);
      this.Controls.Add(this.groupBox1);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Name = "Form1";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "TGSettings";
      this.Load += new System.EventHandler(this.Form1_Load);
      this.groupBox1.ResumeLayout(false);
      this.groupBox1.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.timer1)).EndInit();
      this.groupBox3.ResumeLayout(false);
      this.groupBox3.PerformLayout();
      this.ResumeLayout(false);
    }

  }

}

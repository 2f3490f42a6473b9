/*
 * Splash form that shows a background image and a version label filled from
 * Application.ProductVersion in the constructor. The designer creates that label hidden and with
 * no control box, so the text stays invisible unless the label's Visible property is changed.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace NorreVan.SellaLia
{
	/// <summary>
	/// frmSplash ist ausschließlich für den Splashscreen vorgesehen
	/// </summary>
	public class frmSplash : System.Windows.Forms.Form
	{
		/// <summary>
		/// Erforderliche Designervariable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label lblVers;

		private static Object lockObject = new Object();

		public frmSplash()
		{
			// Erforderlich für die Windows Form-Designerunterstätzung
			InitializeComponent();

			lblVers.Text ="Softwareversion: "+ Application.ProductVersion;
		}

		/// <summary>
		/// Bereinigte alle verwendeten Ressourcen.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form-Designer generated code
		/// <summary>
		/// Erforderliche Methode für die Designerunterstützung.
		/// Der Inhalt der Methode darf nicht mit einem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmSplash));
			this.lblVers = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// lblVers
			// 
			this.lblVers.AutoSize = true;
			this.lblVers.BackColor = System.Drawing.Color.Transparent;
			this.lblVers.ForeColor = System.Drawing.SystemColors.ControlText;
			this.lblVers.Location = new System.Drawing.Point(16, 32);
			this.lblVers.Name = "lblVers";
			this.lblVers.Size = new System.Drawing.Size(92, 16);
			this.lblVers.TabIndex = 0;
			this.lblVers.Text = "Softwareversion: ";
			this.lblVers.Visible = false;
			// 
			// frmSplash
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.SystemColors.Control;
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.ClientSize = new System.Drawing.Size(646, 388);
			this.ControlBox = false;
			this.Controls.Add(this.lblVers);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmSplash";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.ResumeLayout(false);
		}
		#endregion
	}
}

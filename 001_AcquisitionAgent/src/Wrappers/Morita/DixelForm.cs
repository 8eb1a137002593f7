/*
 * Windows Forms host for the AxDixeld ActiveX control, which DixelWrapper creates, wires up and
 * disposes. The control's saved state is loaded from the form's resources when the form is built.
 */
using AxDIXELDLib;
using SixLabors.ImageSharp;
using System.ComponentModel;

namespace Acquisition_Agent.Wrappers.Morita
{
    public class DixelForm : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        public AxDixeld? axDixeld;

        public DixelForm()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(DixelForm));
            axDixeld = new AxDixeld();
            ((ISupportInitialize)axDixeld).BeginInit();
            SuspendLayout();
            // 
            // axDixeld
            // 
            axDixeld.Enabled = true;
            axDixeld.Location = new System.Drawing.Point(12, 12);
            axDixeld.Name = "axDixeld";
            axDixeld.OcxState = (System.Windows.Forms.AxHost.State)resources.GetObject("axDixeld.OcxState");
            axDixeld.Size = new System.Drawing.Size(100, 50);
            axDixeld.TabIndex = 0;
            // 
            // DixelForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(284, 261);
            Controls.Add(axDixeld);
            Name = "DixelForm";
            Text = "DixelForm";
            ((ISupportInitialize)axDixeld).EndInit();
            ResumeLayout(false);
        }
    }
}

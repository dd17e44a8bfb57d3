/*
 * Empty WinForms user control; InitializeComponent creates nothing.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.ToolWindows
{
    public class LinkedArtifactsControl : UserControl
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose( bool disposing )
        {
            // Releases any designer-created components before the base control is disposed.
            if( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
        }
    }
}

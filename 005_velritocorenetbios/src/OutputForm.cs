using System;
using System.Windows.Forms;
namespace velrito.core.netbios
{
	/// <summary>
	/// Window that shows the bridge's text: the usage, the LANA list and, with debug=true, the log.
	/// </summary>
	class OutputForm : Form
	{
		
		private TextBox textBox = new TextBox();
		
		public OutputForm(){
			textBox.Multiline = true;
			textBox.ReadOnly = true;
			textBox.ScrollBars = ScrollBars.Vertical;
			textBox.Dock = DockStyle.Fill;
			Controls.Add(textBox);
		}
		
		/// <summary>
		/// Appends the text. log calls this from the listener and relay threads, so text from
		/// another thread is handed to the form's thread. Once the window is closed, the text is
		/// dropped and the bridge goes on.
		/// </summary>
		public void addText(String text){
			try {
				if(InvokeRequired){
					BeginInvoke(new MethodInvoker(delegate { addText(text); }));
				} else {
					textBox.AppendText(text);
				}
			} catch (InvalidOperationException){
				// the window is closed
			}
		}
	}
}

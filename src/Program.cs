#region Using directives

using System;
using System.Windows.Forms;

#endregion

namespace Med_Log_Backup
{
	/// <summary>
	/// The main entry point for the application.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// Windows Forms and the folder and file dialogs require a single-threaded apartment.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new MainForm());
		}
	}
}

using System.Reflection;

namespace MExcel
{
	/// <summary>
	/// Shows the add-in's version and the days left of its trial.
	/// </summary>
	public partial class AboutDlg
	{
		public AboutDlg()
		{
			InitializeComponent();
			textVersion.Text = "MExcel " + Assembly.GetExecutingAssembly().GetName().Version;
			textDaysLeft.Text = "Trial days left: " + ThisAddIn.daysLeft();
		}
	}
}

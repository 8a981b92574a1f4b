/*
 * Shell page that App places at the root of its window.
 */
namespace GetMeNotified.App;

public partial class AppShell : Microsoft.Maui.Controls.Shell
{
	public AppShell()
	{
		InitializeComponent();
	}
}

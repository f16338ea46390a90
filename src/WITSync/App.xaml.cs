using System.Windows;

namespace WITSync
{
	public partial class App : Application
	{
	}
}

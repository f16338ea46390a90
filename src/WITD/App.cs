/*
 * Application class for the WPF program; it adds no behavior of its own.
 */
using System.Windows;

namespace WITD
{
	public class App : Application
	{
		public App()
		{
		}
	}
}

/*
 * Sets up WinRT COM wrappers, then starts XAML with a dispatcher synchronization context so awaits
 * resume on the UI thread.
 */
namespace RalveFen.DziennikPokladowy.Windows;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

internal static class Program
{
	[STAThread]
	static void Main()
	{
		WinRT.ComWrappersSupport.InitializeComWrappers();
		Application.Start(initialization =>
		{
			SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
			_ = new JournalApplication();
		});
	}
}

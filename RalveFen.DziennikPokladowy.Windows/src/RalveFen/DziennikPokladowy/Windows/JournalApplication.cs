/*
 * Runs the journal as a single instance under the key "recorder". The first process builds and
 * starts the window; any later launch forwards its activation to that process, or drops it when
 * the launch is a startup task or has "--hidden", and then exits. Activations forwarded to the
 * first process are run on the UI thread. Any exception during launch exits the app.
 */
namespace RalveFen.DziennikPokladowy.Windows;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.AppLifecycle;
using System;

sealed class JournalApplication : Application, Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
{
	private JournalWindow? window;
	private AppInstance? instance;
	private bool pendingOpen;

	public Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(Type type) => controlTypes.GetXamlType(type);
	public Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string name) => controlTypes.GetXamlType(name);
	public Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions() => controlTypes.GetXmlnsDefinitions();
	private readonly Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider controlTypes = new();

	public JournalApplication() => RequestedTheme = ApplicationTheme.Dark;

	protected override async void OnLaunched(LaunchActivatedEventArgs args)
	{
		try
		{
			var current = AppInstance.GetCurrent();
			var dispatcher = DispatcherQueue.GetForCurrentThread();
			// Registered before the key lookup so activations forwarded by later launches reach
			// this process. Startup-task activations are ignored so they never show the window.
			current.Activated += (_, eventArgs) =>
			{
				if (eventArgs.Kind != ExtendedActivationKind.StartupTask)
					dispatcher.TryEnqueue(() =>
					{
						if (window is null)
						{
							pendingOpen = true;
							return;
						}
						window.Open();
					});
			};
			var activation = current.GetActivatedEventArgs();
			var background = activation.Kind == ExtendedActivationKind.StartupTask || Environment.GetCommandLineArgs().Contains("--hidden");
			instance = AppInstance.FindOrRegisterForKey("recorder");
			// Another process already holds the key, so this one only forwards the activation and
			// quits.
			if (!instance.IsCurrent)
			{
				if (!background) await instance.RedirectActivationToAsync(activation);
				Exit();
				return;
			}
			Resources.MergedDictionaries.Add(new XamlControlsResources());
			window = new JournalWindow();
			window.Start(pendingOpen || !background);
			// Called only once the window has been started.
			WindowsInstallation.NotifyInstallerReady();
		}
		catch { Exit(); }
	}
}

/*
 * Pairs the app through the browser with a one-off loopback HTTP callback. A random state and the
 * server's port go into the page fragment; the site sends the browser back with a status and code,
 * which is checked and then passed to redeem. Success redirects to the completion page and ends
 * the wait. If the server cannot start or the page cannot be opened, the verification code is
 * reported for manual entry instead. The server is stopped on every exit path.
 */
namespace RalveFen.DziennikPokladowy.Windows;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Client = RalveFen.DziennikPokladowy.Local.GameDevicePilotClient;

internal sealed record PairingProgress(bool? BrowserOpened = null, string? Code = null, bool? LoginRequired = null, string? ManualCode = null);

internal static class PairingCallback
{
	internal static async Task OpenAsync(Uri site, Local.GamePairingPrompt prompt, Func<string, CancellationToken, Task<bool>> redeem, Func<string, bool> openPage, Action<PairingProgress> progress, CancellationToken ct)
	{
		// 16 random bytes give a 32-character hex value that every callback must match exactly.
		var state = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
		var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateSlimBuilder(new Microsoft.AspNetCore.Builder.WebApplicationOptions { Args = [], ContentRootPath = AppContext.BaseDirectory });
		builder.Logging.ClearProviders();
		builder.WebHost.ConfigureKestrel(server =>
		{
			server.AddServerHeader = false;
			// Port 0 lets the system choose a free loopback port, which is read back after start.
			server.Listen(System.Net.IPAddress.Loopback, 0);
			server.Limits.MaxRequestBodySize = 0;
			server.Limits.MaxRequestLineSize = 4096;
		});
		await using var web = builder.Build();
		var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		var browserReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		// Set to 1 by the first paired request, so only that request calls redeem. Later requests
		// get an empty response.
		var redeeming = 0;
		web.MapGet("/ralvefen-dziennik/", async http =>
		{
			var request = http.Request;
			var requestedState = request.Query["state"].ToString();
			if (request.ContentLength > 0
				|| !string.Equals(requestedState, state, StringComparison.Ordinal))
			{
				http.Response.StatusCode = StatusCodes.Status404NotFound;
				await http.Response.WriteAsync("Nie znaleziono ścieżki.", ct);
				return;
			}
			if (!string.Equals(request.Query["error"].ToString(), "login_required", StringComparison.Ordinal)
				&& string.Equals(request.Query["status"].ToString(), "paired", StringComparison.Ordinal))
			{
				progress(new PairingProgress(BrowserOpened: true));
				if (Interlocked.Exchange(ref redeeming, 1) == 0)
					try
					{
						var code = request.Query["code"].ToString();
						// Accepts 8 to 256 characters of ASCII letters, digits, '-' or '_'. For
						// example, "ab-12_CD" passes, while a 7-character code fails and gets a
						// 409 that points back to the manual page.
						var allowed = code.Length is <= 256 and >= 8 && code.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
						var ready = allowed && await redeem(code, ct);
						http.Response.StatusCode = ready ? StatusCodes.Status303SeeOther : StatusCodes.Status409Conflict;
						http.Response.Headers.Location = ready ? Client.CreateGamePairingCompletionPage(site, prompt.VerificationCode).ToString() : "/polacz-dziennik#" + prompt.VerificationCode;
						if (ready)
							http.Response.OnCompleted(() =>
							{
								finished.TrySetResult();
								return Task.CompletedTask;
							});
					}
					// A failed redeem ends the callback with its error instead of leaving pairing waiting.
					catch (Exception error) { http.Response.StatusCode = StatusCodes.Status409Conflict; finished.TrySetException(error); }
			}
			// The site sends the browser back this way while the person is not signed in.
			else if (string.Equals(request.Query["error"].ToString(), "login_required", StringComparison.Ordinal))
				progress(new PairingProgress(LoginRequired: true));
		});
		try { await web.StartAsync(ct); }
		catch (Exception error) when (error is IOException or System.Net.Sockets.SocketException) { OpenManually(); return; }
		try
		{
			var address = web.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features
				.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!.Addresses.Single();
			// The fragment joins the verification code, port and state with dots; if the page
			// fails to open, pairing falls back to manual mode.
			if (!openPage($"/polacz-dziennik#{prompt.VerificationCode}.{new Uri(address).Port}.{state}")) { OpenManually(); return; }
			progress(new PairingProgress(BrowserOpened: true));
			browserReady.TrySetResult();
			// Returns once a redeem succeeds, throws its error if it failed, or ends on
			// cancellation.
			await finished.Task.WaitAsync(ct);
		}
		finally { await web.StopAsync(CancellationToken.None); }

		// Reports the code for manual entry and opens the page without port or state, so no
		// callback can match.
		void OpenManually()
		{
			progress(new PairingProgress(BrowserOpened: false, Code: prompt.VerificationCode));
			browserReady.TrySetResult();
			openPage("/polacz-dziennik#" + prompt.VerificationCode);
		}
	}
}

/*
 * Runs the agent account cards and the stage editor in the main window. It signs an account in,
 * checks or verifies its connection, copies or shows the sign-in command, and writes edited stage
 * fields back into the stage list. Signing in may first prepare the agent. It then runs the
 * sign-in command, inspects the connection and reopens the stage editor; adding a profile creates
 * and selects the profile before running that same sign-in. Each async path records the selected
 * account before awaiting and writes results only if that account is still selected afterwards.
 * The busy flag is shared with the remove-profile button's enabled state.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Pelnotro.Native;

namespace Pelnotro.Native.Desktop;

internal sealed partial class MainWindow : Window
{
	/// <summary>Set while an agent sign-in runs; a second sign-in from any card is ignored until it ends.</summary>
	private bool busy;

	private async Task LoginProfileAsync(Agent provider, ComboBox profiles, TextBox name, TextBlock badge, TextBlock result, Button? verifyButton, Button? addAccount = null)
	{
		// The flag is set before the first await, so a second click that arrives while this
		// sign-in is still pending returns at once.
		if (busy) return;
		busy = true;
		profiles.IsEnabled = false;
		name.IsEnabled = false;
		if (addAccount is not null) addAccount.IsEnabled = false;
		// This is a snapshot of the selected account, so later steps can tell whether the user
		// switched accounts while the sign-in was running.
		var selected = SelectedAccount(profiles);
		result.Text = "Complete sign-in in the official browser/terminal. PELNOTRO will check the result automatically…";
		try
		{
			if (AgentSetup.Supports(provider))
			{
				var bootstrapping = true;
				// Posted callbacks can run after setup has finished. The bootstrapping flag stops
				// a late progress line from overwriting the status text that was set afterwards.
				void ReportBootstrap(string line)
				{
					Dispatcher.UIThread.Post(() =>
					{
						if (bootstrapping) result.Text = PreviewExcerpt(line, 220);
					});
				}
				result.Text = "Preparing your agent automatically…";
				// The finally block clears the flag even when setup throws or is canceled.
				try { await engine.Setup.EnsureAsync(provider, ReportBootstrap, windowLifetime.Token); }
				finally { bootstrapping = false; }
			}
			result.Text = "Agent ready. Complete the official sign-in; PELNOTRO will check it automatically…";
			var exit = await LoginFlow.RunAsync(accounts.SignInCommand(provider, selected), windowLifetime.Token);
			// If another account was selected during the sign-in, the method stops quietly; the
			// outer finally block still re-enables the controls.
			if (SelectedAccount(profiles) != selected) return;
			// Any nonzero exit code counts as canceled or failed, and no connection check runs.
			if (exit != 0) { result.Text = "Sign-in was canceled or unsuccessful. Try Sign in again; your existing accounts are retained."; return; }
			await InspectConnectionAsync(provider, profiles, badge, result, verifyButton);
			ShowStageEditor();
		}
		catch (OperationCanceledException) { }
		catch (Exception exception) when (exception is IOException or InvalidOperationException or Win32Exception)
		{
			if (SelectedAccount(profiles) == selected) result.Text = exception.Message;
		}
		finally
		{
			// The busy flag is cleared and the controls are restored on every exit path, including
			// the early returns above.
			busy = false;
			profiles.IsEnabled = true;
			name.IsEnabled = true;
			if (addAccount is not null) addAccount.IsEnabled = true;
		}
	}

	private async Task AddProfileAsync(Agent provider, ComboBox profiles, TextBox name, TextBlock badge, TextBlock result, Button? verifyButton, Button? addAccount = null)
	{
		// A null name is passed to the store as an empty string.
		var profile = store.AddProfile(provider, name.Text ?? "");
		name.Text = "";
		SetAccounts(profiles, provider, profile.Id);
		ShowStageEditor();
		// addAccount is passed on, so the button stays disabled until the sign-in for the new
		// profile ends.
		await LoginProfileAsync(provider, profiles, name, badge, result, verifyButton, addAccount);
	}

	private async Task InspectConnectionAsync(Agent provider, ComboBox profiles, TextBlock badge, TextBlock result, Button? verifyButton)
	{
		var selected = SelectedAccount(profiles);
		badge.Text = "…  Checking";
		badge.Foreground = Muted;
		result.Text = "Checking agent connection…";
		try
		{
			// This check uses a default token, unlike the verify path, which passes the window
			// lifetime token and catches cancellation.
			var status = await engine.InspectConnectionAsync(provider, selected, default);
			if (SelectedAccount(profiles) == selected) ApplyConnection(provider, badge, result, verifyButton, status);
		}
		catch (Exception exception) when (exception is IOException or InvalidOperationException or Win32Exception)
		{
			if (SelectedAccount(profiles) == selected)
			{
				badge.Text = "✗  Check failed";
				badge.Foreground = Brush.Parse("#ED8D8E");
				result.Text = exception.Message;
			}
		}
	}

	private async Task VerifySelectedConnectionAsync(Agent provider, ComboBox profiles, TextBlock badge, TextBlock result, Button? verifyButton)
	{
		var selected = SelectedAccount(profiles);
		badge.Text = "…  Verifying";
		badge.Foreground = Muted;
		// This check costs time and tokens, unlike the inspection path, and the message warns the
		// user before it starts.
		result.Text = "Sending one short read-only test message through the official CLI. This can take up to a minute and uses a few thousand tokens.";
		try
		{
			var status = await engine.VerifyConnectionAsync(provider, selected, windowLifetime.Token);
			if (SelectedAccount(profiles) == selected) ApplyConnection(provider, badge, result, verifyButton, status);
		}
		catch (OperationCanceledException) { }
		catch (Exception exception) when (exception is IOException or InvalidOperationException or Win32Exception)
		{
			if (SelectedAccount(profiles) == selected)
			{
				badge.Text = "✗  Check failed";
				badge.Foreground = Brush.Parse("#ED8D8E");
				result.Text = exception.Message;
			}
		}
	}

	private Task CopyCommandAsync(Agent provider, ComboBox profiles)
	{
		// When no clipboard is available, nothing is copied and a completed task is returned.
		if (Clipboard is not null)
			return Clipboard.SetTextAsync(accounts.SignInCommand(provider, SelectedAccount(profiles)));
		else return Task.CompletedTask;
	}

	private Task ShowCommandAsync(Agent provider, ComboBox profiles, TextBox command)
	{
		command.Text = accounts.SignInCommand(provider, SelectedAccount(profiles));
		command.IsVisible = true;
		return Task.CompletedTask;
	}

	private static void ShowResultTip(TextBlock result, AvaloniaPropertyChangedEventArgs e)
	{
		// The handler reacts only to Text changes, so the tooltip always carries the full current
		// result text.
		if (e.Property == TextBlock.TextProperty) ToolTip.SetTip(result, result.Text);
	}

	private void UpdateRemoveProfile(Button removeProfile, ComboBox profiles)
	{
		// This is evaluated only when the method is called; the button is disabled when no account
		// is selected or a sign-in is running.
		removeProfile.IsEnabled = SelectedAccount(profiles).HasValue && !busy;
	}

	private void ApplyConnection(Agent provider, TextBlock badge, TextBlock result, Button? verifyButton, ConnectionStatus status)
	{
		// A stored successful check younger than seven days upgrades an Unverified state. For
		// example, an Unverified state with a check that passed three days ago shows a green
		// "Verified" badge with Ago text; if that check passed eight days ago, the badge falls
		// back to the yellow "not verified" one.
		var verified = status.State == ConnectionState.Unverified && status.LastCheck is { Ok: true } check && DateTimeOffset.Now - check.At < TimeSpan.FromDays(7) ? status.LastCheck : null;
		var (icon, label, color) = verified is not null ? ("✓", "Verified " + Ago(verified.At), "#7FCF9A")
			: status.State switch
			{
				ConnectionState.SignedIn => ("✓", "Signed in", "#7FCF9A"),
				ConnectionState.Verified => ("✓", "Verified", "#7FCF9A"),
				ConnectionState.Unverified => ("●", "Installed · sign-in not verified", "#E3C26B"),
				ConnectionState.SignedOut => ("✗", "Signed out", "#ED8D8E"),
				ConnectionState.Failed => ("✗", "Check failed", "#ED8D8E"),
				_ => ("○", "Not installed", "#91A0AF"),
			};
		badge.Text = icon + "  " + label;
		badge.Foreground = Brush.Parse(color);
		// For the upgraded case, the text combines the version with the detail of the stored check
		// instead of the status summary.
		result.Text = verified is null ? status.Summary : status.Version + " · " + verified.Detail;
		// Codex and Claude never show the verify button, even when the status allows verification.
		if (verifyButton is not null) verifyButton.IsVisible = status.CanVerify && provider is not (Agent.Codex or Agent.Claude);
	}

	private Task RemoveProfileAsync(ComboBox profiles, Agent provider, TextBlock result)
	{
		var selected = SelectedAccount(profiles);
		// With no account selected, nothing is removed.
		if (selected is not Guid id) return Task.CompletedTask;
		// After removal, the list is rebuilt with no selection, and any message goes to the result
		// text.
		return RemoveAccountAsync(id, provider, () => SetAccounts(profiles, provider, null), text => result.Text = text);
	}

	private static void SetModelFallback(ComboBox model, string id)
	{
		// An empty id offers only the CLI default. Any other id is added as a placeholder that is
		// selected until the real model list arrives.
		var fallback = id.Length == 0
			? new[] { new AgentModel("", "CLI default · recommended", null) }
			: new[] { new AgentModel("", "CLI default · recommended", null), new AgentModel(id, id + " · checking availability", null) };
		model.ItemsSource = fallback;
		model.SelectedItem = fallback.Last();
	}

	private static void SynchronizeEfforts(ComboBox model, ComboBox effort, TextBlock effortHint, AgentModels? displayedCatalog, bool preserve = true)
	{
		// The previous effort choice is remembered so it can be reselected after the options are
		// rebuilt.
		var chosen = (effort.SelectedItem as AgentModel)?.Id ?? "";
		var supported = displayedCatalog is null ? Array.Empty<string>() : EffortSelection.For(displayedCatalog, (model.SelectedItem as AgentModel)?.Id ?? "");
		var values = new List<AgentModel> { new("", "Default · let the CLI choose", null) };
		values.AddRange(supported.Select(value =>
		{
			var id = value;
			// The first letter is capitalized for display, so "high" becomes "High" while its id
			// stays "high".
			var label = char.ToUpperInvariant(value[0]) + value[1..];
			return new AgentModel(id, label, null);
		}));
		var options = values.ToArray();
		// With preserve set, a previous choice this model does not support is kept visible and
		// marked as unsupported instead of being dropped silently.
		if (preserve && chosen.Length > 0 && !supported.Contains(chosen))
			options = [.. options, new AgentModel(chosen, chosen + " · not supported by this model", null)];
		effort.ItemsSource = options;
		// If the previous choice is not among the options, the default entry at index 0 is
		// selected.
		effort.SelectedItem = options.FirstOrDefault(value => value.Id == chosen) ?? options[0];
		// The box is disabled when the default entry is the only option.
		effort.IsEnabled = options.Length > 1;
		effortHint.Text = supported.Length == 0
			? "CLI default; select a model that advertises effort options. Freebuff/Gemini manage these in their CLI."
			: "Effort options reported for this model. Higher effort can take longer.";
	}

	private static bool IsChosenTracker(TrackerChoice choice, Guid chosenTracker) => choice.Id == chosenTracker;

	private static bool IsStageTracker(TrackerChoice choice, Stage stage) => choice.Id == stage.TrackerConnection;

	private void SaveStageEditor(Border editor, int index, Guid? editingSessionId, ComboBox role, CheckBox canvas, ComboBox agent, TextBox name, ComboBox model,
		TextBox instructions, CheckBox requireChanges, CheckBox docker, ComboBox check, ComboBox account, CheckBox reviewPause, ComboBox effort, CheckBox setup,
		CheckBox browser, TextBox figma, NumericUpDown auto, NumericUpDown fixLoops, ComboBox tracker, CheckBox trackerWrites)
	{
		// Stale change events are ignored when the editor was replaced, another stage was
		// selected, or the session changed.
		if (stageEditor.Content != editor || stageList.SelectedIndex != index || currentSession?.Id != editingSessionId) return;
		var selectedRole = (StageRole)role.SelectedItem!;
		canvas.IsEnabled = selectedRole is StageRole.Implementation or StageRole.Design && agent.SelectedItem is Agent.Codex;
		sessionDirty = true;
		// Tracker settings are stored only for Codex and Claude agents; for other agents they are
		// saved as null or false.
		var trackerAgent = agent.SelectedItem is Agent.Codex or Agent.Claude;
		// Role-specific flags are forced to false when the role does not match. The auto and
		// fix-loop counts fall back to 2 when left empty.
		stages[index] = new Stage(
			(name.Text ?? "").Trim(),
			selectedRole,
			(Agent)agent.SelectedItem!,
			(model.SelectedItem as AgentModel)?.Id ?? "",
			instructions.Text ?? "",
			selectedRole == StageRole.Implementation && requireChanges.IsChecked.GetValueOrDefault(),
			docker.IsChecked.GetValueOrDefault(),
			check.SelectedItem is string template && template != "None" ? template : "",
			SelectedAccount(account),
			selectedRole == StageRole.Review && reviewPause.IsChecked.GetValueOrDefault(),
			(effort.SelectedItem as AgentModel)?.Id ?? "",
			setup.IsChecked.GetValueOrDefault(),
			selectedRole == StageRole.Implementation && agent.SelectedItem is Agent.Codex && browser.IsChecked.GetValueOrDefault(),
			(figma.Text ?? "").Trim(),
			selectedRole is StageRole.Implementation or StageRole.Design && agent.SelectedItem is Agent.Codex && canvas.IsChecked.GetValueOrDefault(),
			(int)auto.Value.GetValueOrDefault(2),
			(int)fixLoops.Value.GetValueOrDefault(2),
			null,
			false)
		{
			TrackerConnection = trackerAgent ? (tracker.SelectedItem as TrackerChoice)?.Id : null,
			TrackerWrites = trackerAgent && tracker.SelectedItem is TrackerChoice { Id: not null } && trackerWrites.IsChecked.GetValueOrDefault(),
		};
		((ListBoxItem[])stageList.ItemsSource!)[index].Content = StageRow(index, stages[index], stages.Count);
		// The stage row is rebuilt above, and the details are refreshed after the edit is saved.
		RefreshStageDetails();
	}
}

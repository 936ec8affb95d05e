#pragma warning disable CS1591, SpawnAgentNative001

using Avalonia.Controls;
using Avalonia.Interactivity;
using Pelnotro.Native;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
namespace Pelnotro.Native.Desktop;

internal sealed partial class MainWindow : Window
{
    private sealed partial class StageEditorScope
    {
        /// <summary>
        /// Loads the model catalog for the selected agent and account and rebuilds the model list.
        /// Overlapping calls are resolved by a generation counter, so only the newest call may
        /// touch the editor or clear the loading flag.
        /// </summary>
        internal async Task PopulateStageCatalogAsync(bool refresh)
        {
            // Taking the generation before any await lets a later call mark this one stale, even
            // when cancellation comes too late to stop it.
            var generation = ++catalogGeneration;
            vo.stageCatalogRequest?.Cancel();
            var request = CancellationTokenSource.CreateLinkedTokenSource(vo.windowLifetime.Token);
            vo.stageCatalogRequest = request;
            var selectedAgent = (Agent)agent.SelectedItem!;
            var selectedAccount = SelectedAccount(account);
            var selectedId = (model.SelectedItem as AgentModel)?.Id ?? "";
            modelHint.Text = selectedAgent == Agent.Freebuff
                ? "Choose the model inside Freebuff's terminal."
                : "Loading coding models…";
            try
            {
                var path = (vo.project.Text ?? "").Trim();
                // A blank or missing project path falls back to the temp folder, so the catalog
                // can still load before a project is chosen.
                if (!Directory.Exists(path)) path = Path.GetTempPath();
                var catalog = await vo.engine.Catalog.LoadAsync(
                    selectedAgent, selectedAccount, path, refresh, request.Token);
                // Drop results that a newer request has replaced, or that arrive after the editor
                // has been swapped for another stage.
                if (generation != catalogGeneration || vo.stageEditor.Content != editor) return;
                // Selection events raised while the list is rebuilt must not be written back to
                // the stage; OnModelChanged and OnEffortChanged check this flag.
                loadingModels = true;
                displayedCatalog = catalog;
                // The empty id always comes first, so "" always matches an entry.
                AgentModel[] values =
                [
                    new("", selectedAgent == Agent.Freebuff
                        ? "Choose in Freebuff terminal" : "CLI default · recommended"),
                    .. catalog.Models.Where(value => value.Id.Length > 0)
                ];
                // A saved model that is missing from the catalog is kept as an extra entry, so the
                // stage keeps its value instead of being reset silently. Because of this, First
                // below always finds a match.
                if (selectedId.Length > 0 && !values.Any(value => value.Id == selectedId))
                    values = [.. values,
                        new(selectedId, $"{selectedId} · unavailable for this account")];
                this.model.ItemsSource = values;
                this.model.SelectedItem = values.First(value => value.Id == selectedId);
                this.model.IsEnabled = selectedAgent != Agent.Freebuff;
                modelHint.Text = catalog.Detail;
                RefreshEfforts(true);
            }
            catch (OperationCanceledException) { }
            catch (Exception failure) when (failure is IOException
                or InvalidOperationException or Win32Exception or JsonException)
            {
                // Only the newest request in a live editor shows its error; stale failures are
                // dropped.
                if (generation == catalogGeneration && vo.stageEditor.Content == editor)
                    modelHint.Text = failure.Message;
            }
            finally
            {
                request.Dispose();
                // Clear the shared slot only if it still holds this request, since a newer call
                // may already have put its own source there.
                if (ReferenceEquals(vo.stageCatalogRequest, request)) vo.stageCatalogRequest = null;
                // A stale call must not clear the flag while a newer load still owns it.
                if (generation == catalogGeneration) loadingModels = false;
            }
        }

        internal void OnInstructionChanged(object? sender, TextChangedEventArgs e) => ApplyStage();

        internal void OnAutoChanged(object? sender, NumericUpDownValueChangedEventArgs e) => ApplyStage();

        internal void OnFixLoopsChanged(object? sender, NumericUpDownValueChangedEventArgs e) => ApplyStage();

        internal void OnModelChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Ignore the changes this class causes while it fills the list during a catalog load.
            if (loadingModels) return;
            // The flag stops effort-selection events raised inside RefreshEfforts from calling
            // ApplyStage again; ApplyStage runs once afterwards.
            updatingEfforts = true;
            RefreshEfforts(false);
            updatingEfforts = false;
            ApplyStage();
        }

        internal void OnEffortChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (!loadingModels && !updatingEfforts) ApplyStage();
        }

        internal void OnRoleChanged(object? sender, SelectionChangedEventArgs e)
        {
            requireChanges.IsEnabled = role.SelectedItem is StageRole.Implementer;
            reviewPause.IsVisible = role.SelectedItem is StageRole.Reviewer;
            setup.IsVisible = role.SelectedItem is StageRole.Implementer;
            auto.IsVisible = autoLabel.IsVisible = role.SelectedItem is StageRole.Implementer;
            fixLoops.IsVisible = fixLabel.IsVisible = role.SelectedItem is StageRole.Reviewer;
            browser.IsVisible = role.SelectedItem is StageRole.Implementer
                && agent.SelectedItem is Agent.Claude;
            ApplyStage();
        }

        internal void OnAgentChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (agent.SelectedItem is Agent selectedAgent)
                vo.SetAccounts(account, selectedAgent, null);
            browser.IsVisible = role.SelectedItem is StageRole.Implementer
                && agent.SelectedItem is Agent.Claude;
            // The old catalog belongs to the previous agent and must not drive effort choices
            // while the new one loads.
            displayedCatalog = null;
            ResetModels("");
            ApplyStage();
            _ = PopulateStageCatalogAsync(true);
        }

        internal void OnAccountChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Changes that leave no AccountChoice selected, as happens while the list is refilled,
            // do not apply or reload.
            if (account.SelectedItem is not AccountChoice) return;
            ApplyStage();
            _ = PopulateStageCatalogAsync(true);
        }

        internal void OnRequireChangesToggled(object? sender, RoutedEventArgs e) => ApplyStage();

        internal void OnSelectionEdited(object? sender, SelectionChangedEventArgs e) => ApplyStage();

        internal void OnNameChanged(object? sender, TextChangedEventArgs e) => ApplyStage();

        internal void OnReviewPauseToggled(object? sender, RoutedEventArgs e) => ApplyStage();

        internal void OnSetupToggled(object? sender, RoutedEventArgs e) => ApplyStage();

        internal void OnBrowserToggled(object? sender, RoutedEventArgs e) => ApplyStage();

        internal void OnOptionToggled(object? sender, RoutedEventArgs e) => ApplyStage();

        internal void OnNotesChanged(object? sender, TextChangedEventArgs e) => ApplyStage();

        internal void OnSettingToggled(object? sender, RoutedEventArgs e) => ApplyStage();

        internal void OnTrackerChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Tracker writes can be enabled only when a real tracker with an id is picked.
            trackerWrites.IsEnabled = tracker.SelectedItem is TrackerChoice { Id: not null };
            ApplyStage();
        }

        internal void OnTrackerWritesToggled(object? sender, RoutedEventArgs e) => ApplyStage();

        internal void OnAgentTrackerAvailability(object? sender, SelectionChangedEventArgs e)
        {
            tracker.IsEnabled = agent.SelectedItem is Agent.Claude or Agent.Codex;
        }

        internal Task RefreshModelsAsync() => PopulateStageCatalogAsync(true);
    }

    private sealed class RetryDialogScope
    {
        public string chosenEffort = "";
        public AgentModels? retryCatalog;
        public ComboBox models = null!;
        public bool settingEffort;
        public ComboBox effortBox = null!;
        public Stage stage = null!;
        public int generation;
        public ComboBox accountsBox = null!;
        public TextBlock hint = null!;
        public MainWindow window = null!;
        public TextBox retryGuidance = null!;
        public Window dialog = null!;
        public CheckBox setupBox = null!;
        public CheckBox browserBox = null!;

        /// <summary>
        /// Rebuilds effort choices for the current model and keeps the user's last choice. A choice
        /// the catalog does not list stays as a flagged entry.
        /// </summary>
        internal void RefreshEfforts()
        {
            var selected = chosenEffort;
            string[] efforts = retryCatalog is null
                ? []
                : EffortSelection.For(retryCatalog, (models.SelectedItem as AgentModel)?.Id ?? "");
            AgentModel[] values =
            [
                new("", "Default reasoning effort"),
                .. efforts.Select(value => new AgentModel(value, value))
            ];
            if (selected.Length > 0 && !efforts.Contains(selected))
                values = [.. values, new(selected, $"{selected} · check model support")];
            // Stops OnEffortChanged from overwriting chosenEffort while the list is replaced.
            settingEffort = true;
            effortBox.ItemsSource = values;
            effortBox.SelectedItem = values.FirstOrDefault(value => value.Id == selected) ?? values[0];
            settingEffort = false;
        }

        internal void OnEffortChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (!settingEffort && effortBox.SelectedItem is AgentModel choice)
                chosenEffort = choice.Id;
        }

        internal void OnModelChanged(object? sender, SelectionChangedEventArgs e) => RefreshEfforts();

        internal void SeedModels()
        {
            AgentModel[] values = stage.Model.Length == 0
                ? [new("", "CLI default · recommended")]
                : [new("", "CLI default · recommended"), new(stage.Model, stage.Model)];
            models.ItemsSource = values;
            // Picks the stage's saved model when there is one, and otherwise the CLI default
            // entry.
            models.SelectedItem = values.Last();
        }

        internal async Task LoadModelsAsync()
        {
            // A newer load, for example after an account change, makes this one stale, so its
            // results and errors are ignored.
            var attempt = ++generation;
            var account = SelectedAccount(accountsBox);
            var selectedId = (models.SelectedItem as AgentModel)?.Id ?? "";
            hint.Text = "Loading coding models…";
            try
            {
                var catalog = await window.engine.Catalog.LoadAsync(
                    stage.Agent, account, window.SelectedRun()?.Project ?? Path.GetTempPath(),
                    true, window.windowLifetime.Token);
                if (attempt != generation) return;
                retryCatalog = catalog;
                AgentModel[] values =
                [
                    new("", "CLI default · recommended"),
                    .. catalog.Models.Where(value => value.Id.Length > 0)
                ];
                if (selectedId.Length > 0 && !values.Any(value => value.Id == selectedId))
                    values = [.. values, new(selectedId, $"{selectedId} · unavailable")];
                models.ItemsSource = values;
                // Always matches, because an unknown saved id was added to the list above.
                models.SelectedItem = values.First(value => value.Id == selectedId);
                RefreshEfforts();
                hint.Text = catalog.Detail;
            }
            catch (OperationCanceledException) { }
            catch (Exception failure) when (failure is IOException
                or InvalidOperationException or Win32Exception or JsonException)
            {
                if (attempt == generation) hint.Text = failure.Message;
            }
        }

        internal async void OnAccountChanged(object? sender, SelectionChangedEventArgs e)
        {
            await LoadModelsAsync();
        }

        internal Task Confirm()
        {
            window.guidance.Text = retryGuidance.Text;
            dialog.Close(new RetryChoice(
                SelectedAccount(accountsBox),
                (models.SelectedItem as AgentModel)?.Id ?? "",
                (effortBox.SelectedItem as AgentModel)?.Id ?? "",
                setupBox.IsChecked == true,
                browserBox.IsVisible && browserBox.IsChecked == true));
            return Task.CompletedTask;
        }

        internal Task Cancel()
        {
            dialog.Close();
            return Task.CompletedTask;
        }

        internal async void OnOpened(object? sender, EventArgs e)
        {
            await LoadModelsAsync();
        }
    }
}
#pragma warning restore CS1591

/*
 * Reads the inputs of the agent-request dialog. The answer classes return the text of a question's
 * list or text box. The field classes return a form field's typed value. FormSubmission collects
 * the field values by property name and checks the schema's required list before it accepts.
 */
#pragma warning disable CS1591, SpawnAgentNative001
using Avalonia.Controls;
using System.Text.Json;
namespace Pelnotro.Native.Desktop;
internal sealed partial class MainWindow
{
    private sealed class ChoiceAnswer
    {
        public ComboBox choice = null!;

        /// <summary>
        /// Returns "" when nothing is picked, which SubmitAnswers treats as unanswered.
        /// </summary>
        internal string Read() => choice.SelectedItem as string ?? "";
    }

    private sealed class TextAnswer
    {
        public TextBox input = null!;

        internal string Read() => input.Text ?? "";
    }

    private sealed class FormSubmission
    {
        public JsonElement schema;
        public Dictionary<string, Func<object?>> fields = null!;
        public AgentRequestScope scope = null!;

        internal Task Submit()
        {
            var content = fields.ToDictionary(pair => pair.Key, pair => pair.Value());
            // The form stays open if any required field is missing, null or blank. An unticked
            // checkbox still counts as answered, because it reads as false.
            if (schema.TryGetProperty("required", out var required)
                && required.ValueKind == JsonValueKind.Array
                && required.EnumerateArray().Any(key =>
                    !content.TryGetValue(key.GetString()!, out var value)
                    || value is null
                    || value is string text && string.IsNullOrWhiteSpace(text)))
                return Task.CompletedTask;
            // The content object maps each property name to its value, for example { action:
            // "accept", content: { name: "x", ok: false } }.
            scope.reply = new { action = "accept", content };
            scope.dialog.Close();
            return Task.CompletedTask;
        }
    }

    private sealed class CheckField
    {
        public CheckBox check = null!;

        internal object? Read() => check.IsChecked == true;
    }

    private sealed class SelectField
    {
        public ComboBox select = null!;

        /// <summary>
        /// Null when nothing is selected, which fails the required check.
        /// </summary>
        internal object? Read() => select.SelectedItem as string;
    }

    private sealed class TextField
    {
        public TextBox input = null!;

        internal object? Read() => input.Text;
    }
}
#pragma warning restore CS1591

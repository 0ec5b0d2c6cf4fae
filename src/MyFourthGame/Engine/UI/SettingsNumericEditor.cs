/*
 * Runs one numeric settings edit at a time, with its state held in static fields. Begin opens a
 * session for a section and key, Update is polled each frame to feed queued characters, Backspace
 * and Enter into the draft, and Commit or Cancel ends it. The draft is revalidated after every
 * change, so IsInvalid and ValidationReason can be shown live. GetDisplayText lets widgets show
 * the draft instead of their normal value. Commit applies the parsed value through the caller's
 * callback before saving, and reapplies the old value if saving throws.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Configuration;

namespace MyFourthGame.Engine.UI
{
    [SuppressMessage("Design", "CA1515:Consider making public types internal", Justification = "The numeric editor is exposed during the intentional single-assembly migration.")]
    public static class SettingsNumericEditor
    {
        private static string _section = "";
        private static string _key = "";
        private static string _text = "";
        private static string _originalText = "";
        private static string _validationReason = "";
        private static Action<float>? _applyValue;
        private static bool _replaceOnNextCharacter;

        public static bool IsEditing { get; private set; }
        public static bool IsInvalid => IsEditing && !string.IsNullOrEmpty(_validationReason);
        public static string ValidationReason => _validationReason;

        /// <summary>
        /// Begin replaces any open session without committing it. The replace flag makes the first
        /// accepted character or Backspace wipe the shown value, so typing overwrites it as if it
        /// were selected.
        /// </summary>
        public static void Begin(string section, string key, string currentText, Action<float> applyValue)
        {
            _section = section;
            _key = key;
            _text = currentText ?? "";
            _originalText = _text;
            _validationReason = "";
            _applyValue = applyValue;
            _replaceOnNextCharacter = true;
            IsEditing = true;
            InputManager.ClearTextInput();
        }

        public static bool IsEditingSetting(string section, string key) =>
            IsEditing && string.Equals(_section, section, StringComparison.Ordinal) && string.Equals(_key, key, StringComparison.Ordinal);

        public static string GetDisplayText(string section, string key, string normalText) =>
            IsEditingSetting(section, key) ? _text : normalText;

        public static void Update()
        {
            if (!IsEditing)
                return;

            while (InputManager.TryDequeueTextInput(out char typed))
            {
                // While the replace flag is set, each character is checked against an empty draft,
                // because it will start a new value.
                if (!SettingsValidation.IsAllowedNumericCharacter(_section, _key, typed, _replaceOnNextCharacter ? "" : _text))
                    continue;

                if (_replaceOnNextCharacter)
                {
                    _text = "";
                    _replaceOnNextCharacter = false;
                }

                // Accepted characters beyond 16 are dropped, but validation still reruns.
                if (_text.Length < 16)
                    _text += typed;
                RefreshValidation();
            }

            if (InputManager.WasKeyJustPressed(KeyCode.Backspace))
            {
                if (_replaceOnNextCharacter)
                {
                    _text = "";
                    _replaceOnNextCharacter = false;
                }
                else if (_text.Length > 0)
                {
                    _text = _text[..^1];
                }
                RefreshValidation();
            }

            if (InputManager.WasKeyJustPressed(KeyCode.Enter) || InputManager.WasKeyJustPressed(KeyCode.KeypadEnter))
                Commit();
        }

        public static bool Commit()
        {
            if (!IsEditing)
                return true;

            // The normalized text is written back into _text, so a failed commit leaves it on
            // screen; the session stays open and later typing appends instead of replacing.
            _text = SettingsValidation.NormalizeNumericText(_section, _key, _text);
            if (!SettingsValidation.TryValidateNumericText(_section, _key, _text, out float value, out string reason))
            {
                _validationReason = reason;
                _replaceOnNextCharacter = false;
                return false;
            }

            if (!SettingsValidation.TryGetNumericRule(_section, _key, out SettingsValidation.NumericRule rule))
            {
                _validationReason = $"No numeric validation rule exists for [{_section}] {_key}";
                return false;
            }

            // The rollback value is parsed from the text given to Begin; if that does not parse,
            // the new value is used, so a rollback reapplies the new value.
            if (!float.TryParse(_originalText, NumberStyles.Float, CultureInfo.InvariantCulture, out float previousValue))
                previousValue = value;
            // Integer-only settings are saved truncated toward zero, so 3.9 is persisted as 3
            // while the callback receives 3.9.
            object persistedValue = rule.IntegerOnly ? (int)value : value;
            _applyValue!(value);
            try
            {
                Settings.PersistValue(_section, _key, persistedValue);
            }
            catch (Exception ex)
            {
                // On a save error the callback gets the previous value, the error is logged and
                // shown in a popup, and the session is discarded.
                _applyValue(previousValue);
                Console.WriteLine($"[Settings] Numeric setting persistence failed: {ex}");
                EngineModalPopup.Show("Settings Update Failed", ex.Message);
                Cancel();
                return false;
            }
            EndEditing();
            return true;
        }

        public static void Cancel()
        {
            if (!IsEditing)
                return;

            EndEditing();
        }

        public static bool HandleEscape()
        {
            if (IsEditing && InputManager.WasKeyJustPressed(KeyCode.Escape))
            {
                Cancel();
                return true;
            }

            return false;
        }

        private static void RefreshValidation()
        {
            _validationReason = SettingsValidation.TryValidateNumericText(_section, _key, _text, out _, out string reason)
                ? ""
                : reason;
        }

        /// <summary>
        /// Clears every session field and the queued text input, so the next Begin starts blank.
        /// </summary>
        private static void EndEditing()
        {
            IsEditing = false;
            _section = "";
            _key = "";
            _text = "";
            _originalText = "";
            _validationReason = "";
            _applyValue = null;
            _replaceOnNextCharacter = false;
            InputManager.ClearTextInput();
        }
    }
}

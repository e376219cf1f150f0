/*
 * Edits the AI review settings in a modal form. The constructor loads the stored settings, builds
 * every control, and then copies the settings into those controls. One key box, model box and
 * effort box are shared by all providers, so each provider's values are kept in dictionaries.
 * Switching provider first stashes the visible inputs and then redraws the controls for the new
 * provider. Changes to the model text drive the price hint, the token ceiling and the list of
 * processing modes. Refresh, Test and Save each work on a snapshot built by BuildWorkingSettings.
 * The _initializing flag stops handlers from reacting while code is filling controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velrinex.Core.AI;

namespace Velrinex.PowerPoint.Dialogs
{
    public class AiReviewSettingsDialog : Form
    {
        /// <summary>
        /// Filled once in the constructor and used only to seed the controls; BuildWorkingSettings
        /// reloads a fresh copy from storage instead of changing this one.
        /// </summary>
        private AiReviewSettings _settings;
        /// <summary>
        /// The provider whose values the shared key, model and effort controls show right now;
        /// StashCurrentProviderInputs files the visible values under this key, so it must change
        /// only after stashing.
        /// </summary>
        private AiProvider _currentProvider;
        /// <summary>
        /// True while code is writing to controls, so the provider and mode handlers and the
        /// endpoint status message ignore those changes.
        /// </summary>
        private bool _initializing;
        private readonly Dictionary<AiProvider, string> _keys = new Dictionary<AiProvider, string>();
        private readonly Dictionary<AiProvider, string> _models = new Dictionary<AiProvider, string>();
        /// <summary>
        /// Runs parallel to the _modeCombo items: combo index i means _modeValues[i].
        /// </summary>
        private List<AiProcessingMode> _modeValues = new List<AiProcessingMode>();
        /// <summary>
        /// Runs parallel to the _effortCombo items; it is swapped between the two static lists by
        /// RefreshEffortOptions.
        /// </summary>
        private AiReviewEffort[] _effortValues = StandardEffortValues;
        /// <summary>
        /// Only the saved provider's effort is seeded from settings; other providers get a default
        /// in RefreshEffortOptions until the user stashes a value.
        /// </summary>
        private readonly Dictionary<AiProvider, AiReviewEffort> _efforts = new Dictionary<AiProvider, AiReviewEffort>();
        /// <summary>
        /// Kept apart from the combo so a chosen mode survives a model change whenever the new
        /// model still supports it.
        /// </summary>
        private AiProcessingMode _processingMode;

        /// <summary>
        /// The order must match the numeric values of AiProvider, because the combo index and the
        /// enum are cast to each other.
        /// </summary>
        private static readonly string[] ProviderNames = { "Claude (Anthropic)", "ChatGPT (OpenAI)", "Gemini (Google)", "Local model (Ollama / LM Studio)" };
        /// <summary>
        /// LocalOpenAiCompatible has no entry, so its model list stays empty until models are
        /// discovered; the Gemini list is curated and its first entry is forced.
        /// </summary>
        private static readonly Dictionary<AiProvider, string[]> ModelSuggestions = new Dictionary<AiProvider, string[]>
        {
            { AiProvider.Anthropic, new[] { "claude-opus-5", "claude-sonnet-5", "claude-haiku-4-5", "claude-fable-5", "claude-opus-4-8", "claude-sonnet-4-6" } },
            { AiProvider.OpenAI, new[] { "gpt-5.6-terra", "gpt-5.6-sol", "gpt-5.6-luna", "gpt-5", "gpt-5-mini", "gpt-4.1", "gpt-4.1-mini", "gpt-4o", "gpt-4o-mini" } },
            { AiProvider.Gemini, new[] { "gemini-3.7-flash" } }
        };
        private static readonly string[] AdvisorModels = { "claude-opus-5", "claude-fable-5", "claude-opus-4-8" };
        /// <summary>
        /// Gemini gets its own list with Minimal and without Off, which is why the defaults and
        /// fallbacks below differ per provider.
        /// </summary>
        private static readonly AiReviewEffort[] StandardEffortValues = { AiReviewEffort.Off, AiReviewEffort.Low, AiReviewEffort.Medium, AiReviewEffort.High, AiReviewEffort.ExtraHigh, AiReviewEffort.Max };
        private static readonly AiReviewEffort[] GeminiEffortValues = { AiReviewEffort.Minimal, AiReviewEffort.Low, AiReviewEffort.Medium, AiReviewEffort.High };
        private const int ContentWidth = 468;

        public AiReviewSettingsDialog()
        {
            // The settings must be loaded and the controls created before LoadFromSettings can
            // copy one into the other.
            _settings = AiReviewSettings.Load();
            InitializeComponent();
            LoadFromSettings();
        }

        private FlowLayoutPanel _content;
        private ComboBox _providerCombo;
        private Label _keyLabel;
        private TextBox _keyText;
        private CheckBox _showKeyCheck;
        private ComboBox _modelCombo;
        private Label _priceLabel;
        private Panel _localPanel;
        private TextBox _endpointText;
        private Button _refreshModelsButton;
        private Label _localStatusLabel;
        private Label _localPrivacyLabel;
        private ComboBox _effortCombo;
        private Label _effortHint;
        private ComboBox _modeCombo;
        private Label _modeHint;
        private NumericUpDown _maxTokensNum;
        private NumericUpDown _timeoutNum;
        private NumericUpDown _maxFindingsNum;
        private CheckBox _extendedCacheCheck;
        private CheckBox _advisorCheck;
        private ComboBox _advisorModelCombo;
        private Button _testButton;
        private Label _testResultLabel;
        private Button _saveButton;
        private Button _cancelButton;
        private ToolTip _toolTip;

        /// <summary>
        /// Builds the controls in code. The effort combo starts from StandardEffortValues and is
        /// rebuilt for each provider later. _content is added before the docked header and button
        /// bar, so WinForms docks those to their edges first and the fill panel scrolls in the
        /// space left. Cancel closes the form through its DialogResult, while Save goes through
        /// SaveButton_Click, so a failed save keeps the form open.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();

            Text = "AI Review Settings";
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = AiReviewTheme.Surface;
            Font = new Font("Segoe UI", 9F);
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(524, 790);
            MinimumSize = new Size(540, 420);
            Shown += AiReviewSettingsDialog_Shown;

            _toolTip = new ToolTip();

            // ── Scrolling settings body ──────────────────────────
            _content = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(16, 8, 16, 12),
                BackColor = AiReviewTheme.Surface
            };

            // ── Provider ─────────────────────────────────────────
            _content.Controls.Add(AiReviewTheme.SectionLabel("Provider"));
            _providerCombo = new ComboBox
            {
                Width = ContentWidth,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(0, 0, 0, 8)
            };
            _providerCombo.Items.AddRange(ProviderNames);
            _providerCombo.SelectedIndexChanged += ProviderCombo_SelectedIndexChanged;
            _content.Controls.Add(_providerCombo);

            _keyLabel = new Label
            {
                Text = "API key:", AutoSize = true, Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 4, 0, 0), ForeColor = AiReviewTheme.BodyText
            };
            _keyText = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
            _showKeyCheck = new CheckBox
            {
                Text = "Show", AutoSize = true, Anchor = AnchorStyles.Left,
                Margin = new Padding(6, 3, 0, 0), ForeColor = AiReviewTheme.BodyText
            };
            _showKeyCheck.CheckedChanged += (s, e) => _keyText.UseSystemPasswordChar = !_showKeyCheck.Checked;
            var keyRow = MakeGrid(1, 0, 296, 0);
            keyRow.Controls.Add(_keyLabel, 0, 0);
            keyRow.Controls.Add(_keyText, 1, 0);
            keyRow.Controls.Add(_showKeyCheck, 2, 0);
            _content.Controls.Add(keyRow);

            // ── Model ────────────────────────────────────────────
            _content.Controls.Add(AiReviewTheme.SectionLabel("Model"));
            _modelCombo = new ComboBox { Width = 300, DropDownStyle = ComboBoxStyle.DropDown };
            _modelCombo.TextChanged += ModelCombo_TextChanged;
            _content.Controls.Add(_modelCombo);
            _priceLabel = AiReviewTheme.HintLabel("", ContentWidth);
            _content.Controls.Add(_priceLabel);

            _localPanel = MakeSection();
            _localPanel.Controls.Add(AiReviewTheme.SectionLabel("Local server"));
            _endpointText = new TextBox { Width = ContentWidth };
            _endpointText.TextChanged += EndpointText_TextChanged;
            _localPanel.Controls.Add(_endpointText);
            _localPanel.Controls.Add(AiReviewTheme.HintLabel(
                "Ollama default: http://localhost:11434/v1 · LM Studio: http://localhost:1234/v1",
                ContentWidth));
            _refreshModelsButton = new Button
            {
                Text = "Refresh models",
                Size = new Size(120, 30),
                Margin = new Padding(0, 4, 0, 2)
            };
            AiReviewTheme.StyleSecondary(_refreshModelsButton);
            _refreshModelsButton.Click += RefreshModelsButton_Click;
            _localPanel.Controls.Add(_refreshModelsButton);
            _localStatusLabel = AiReviewTheme.HintLabel(
                "Model discovery is manual. You can always type a custom model ID above.",
                ContentWidth);
            _localPanel.Controls.Add(_localStatusLabel);
            _localPrivacyLabel = AiReviewTheme.HintLabel("", ContentWidth);
            _localPanel.Controls.Add(_localPrivacyLabel);
            _content.Controls.Add(_localPanel);

            // ── Reasoning (effort) ───────────────────────────────
            _content.Controls.Add(AiReviewTheme.SectionLabel("Reasoning"));
            _effortCombo = new ComboBox { Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (AiReviewEffort level in _effortValues)
                _effortCombo.Items.Add(AiRequestOptions.DisplayName(level));
            _content.Controls.Add(_effortCombo);
            _effortHint = AiReviewTheme.HintLabel(
                "How long the model thinks before answering. Higher levels catch subtler cross-slide problems but spend more output tokens.",
                ContentWidth);
            _content.Controls.Add(_effortHint);
            _toolTip.SetToolTip(_effortCombo,
                "Sent as output_config.effort (Claude), reasoning.effort (OpenAI), or\n" +
                "thinkingConfig.thinkingLevel (Gemini).\n" +
                "Models that do not accept the level fall back to their own default\n" +
                "instead of failing the review.");

            // ── Processing mode ──────────────────────────────────
            _content.Controls.Add(AiReviewTheme.SectionLabel("Processing"));
            _modeCombo = new ComboBox { Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
            _modeCombo.SelectedIndexChanged += ModeCombo_SelectedIndexChanged;
            _content.Controls.Add(_modeCombo);
            _modeHint = AiReviewTheme.HintLabel("", ContentWidth);
            _content.Controls.Add(_modeHint);

            // ── Limits ───────────────────────────────────────────
            _content.Controls.Add(AiReviewTheme.SectionLabel("Limits"));
            _maxTokensNum = new NumericUpDown { Dock = DockStyle.Fill, Minimum = 256, Maximum = 128000, Increment = 256 };
            _timeoutNum = new NumericUpDown { Dock = DockStyle.Fill, Minimum = 30, Maximum = 1800, Increment = 30 };
            _maxFindingsNum = new NumericUpDown { Dock = DockStyle.Fill, Minimum = 5, Maximum = 100, Increment = 5 };
            var limits = MakeGrid(3, 0, 96, 0);
            limits.Controls.Add(FieldLabel("Reasoning + answer tokens:"), 0, 0);
            limits.Controls.Add(_maxTokensNum, 1, 0);
            limits.Controls.Add(FieldLabel("Timeout (s):"), 0, 1);
            limits.Controls.Add(_timeoutNum, 1, 1);
            limits.Controls.Add(FieldLabel("Max findings:"), 0, 2);
            limits.Controls.Add(_maxFindingsNum, 1, 2);
            _content.Controls.Add(limits);
            _toolTip.SetToolTip(_maxTokensNum,
                "Hard combined ceiling for hidden reasoning and the visible answer.\n" +
                "Velrinex sends exactly this limit and never adds a hidden reserve.");

            // ── Cost savers ──────────────────────────────────────
            _content.Controls.Add(AiReviewTheme.SectionLabel("Cost savers"));
            _extendedCacheCheck = new CheckBox
            {
                Text = "Keep the deck cached for 1 hour (Claude) — cheap re-runs all session",
                AutoSize = true, ForeColor = AiReviewTheme.BodyText
            };
            _toolTip.SetToolTip(_extendedCacheCheck,
                "Prompt caching: re-runs re-read the cached deck at ~10% of the input price.\n" +
                "Default cache lasts 5 minutes; this extends it to 1 hour (cache writes cost\n" +
                "2x instead of 1.25x, so it pays off from the second re-run onward).");
            _content.Controls.Add(_extendedCacheCheck);

            _advisorCheck = new CheckBox
            {
                Text = "Two-tier review (Claude): consult an advisor model",
                AutoSize = true, Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 4, 0, 0), ForeColor = AiReviewTheme.BodyText
            };
            _advisorCheck.CheckedChanged += (s, e) => _advisorModelCombo.Enabled =
                _advisorCheck.Checked && _advisorCheck.Enabled;
            _advisorModelCombo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };
            _advisorModelCombo.Items.AddRange(AdvisorModels);
            _toolTip.SetToolTip(_advisorModelCombo,
                "The advisor must be at least as capable as the model above —\n" +
                "a weaker advisor is rejected by the API.");
            var advisorRow = MakeGrid(1, 0, 152, 0);
            advisorRow.Controls.Add(_advisorCheck, 0, 0);
            advisorRow.Controls.Add(_advisorModelCombo, 1, 0);
            _content.Controls.Add(advisorRow);
            _content.Controls.Add(AiReviewTheme.HintLabel(
                "Tip: pick a fast, cheap model (e.g. claude-haiku-4-5) above and let it consult the stronger advisor only for the hardest reconciliations.",
                ContentWidth));

            // Privacy note
            _content.Controls.Add(AiReviewTheme.HintLabel(
                "Privacy: only extracted slide text is sent (never images or the file itself), and only to the provider chosen above. Localhost stays on this machine; a private-LAN local server receives the extracted text over your network. Public local endpoints are blocked. API keys are encrypted with Windows DPAPI for the current user.",
                ContentWidth));

            // ── Header band ──────────────────────────────────────
            var headerPanel = new Panel
            {
                Dock = DockStyle.Top, Height = 45, BackColor = AiReviewTheme.Surface
            };
            headerPanel.Controls.Add(new Label
            {
                Text = "AI Review Settings", Location = new Point(16, 11), AutoSize = true,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold), ForeColor = AiReviewTheme.Navy
            });
            headerPanel.Controls.Add(AiReviewTheme.Separator(DockStyle.Bottom));

            // ── Button bar ───────────────────────────────────────
            var buttonBar = new Panel
            {
                Dock = DockStyle.Bottom, Height = 52,
                BackColor = AiReviewTheme.BarBackground,
                Padding = new Padding(16, 10, 0, 10)
            };
            var buttonRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(6, 0, 10, 0), BackColor = AiReviewTheme.BarBackground
            };
            _cancelButton = new Button { Text = "Cancel", Size = new Size(84, 32), Margin = new Padding(4, 0, 0, 0), DialogResult = DialogResult.Cancel };
            AiReviewTheme.StyleSecondary(_cancelButton);
            _saveButton = new Button { Text = "Save", Size = new Size(88, 32), Margin = new Padding(4, 0, 4, 0) };
            AiReviewTheme.StylePrimary(_saveButton);
            _saveButton.Click += SaveButton_Click;
            buttonRow.Controls.Add(_cancelButton);
            buttonRow.Controls.Add(_saveButton);

            _testButton = new Button { Text = "Test Connection", Size = new Size(130, 32), Dock = DockStyle.Left };
            AiReviewTheme.StyleSecondary(_testButton);
            _testButton.Click += TestButton_Click;

            _testResultLabel = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true, Padding = new Padding(8, 0, 0, 0),
                BackColor = AiReviewTheme.BarBackground
            };

            buttonBar.Controls.Add(_testResultLabel);
            buttonBar.Controls.Add(_testButton);
            buttonBar.Controls.Add(buttonRow);

            AcceptButton = _saveButton;
            CancelButton = _cancelButton;

            Controls.Add(_content);
            Controls.Add(AiReviewTheme.Separator(DockStyle.Bottom));
            Controls.Add(buttonBar);
            Controls.Add(headerPanel);
            ResumeLayout();
        }

        /// <summary>
        /// Grid with auto-sized rows; a column width of 0 or less means an auto-sized column.
        /// </summary>
        private static TableLayoutPanel MakeGrid(int rows, params int[] columnWidths)
        {
            // Example: MakeGrid(1, 0, 296, 0) gives one auto-sized row and three columns: auto,
            // 296 pixels, auto.
            var grid = new TableLayoutPanel
            {
                ColumnCount = columnWidths.Length,
                RowCount = rows,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, 2),
                BackColor = Color.Transparent
            };
            // Any width of 0 or less makes that column auto-sized.
            foreach (int width in columnWidths)
                grid.ColumnStyles.Add(width > 0
                    ? new ColumnStyle(SizeType.Absolute, width)
                    : new ColumnStyle(SizeType.AutoSize));
            for (int i = 0; i < rows; i++) grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            return grid;
        }

        /// <summary>
        /// Built as a FlowLayoutPanel but returned as a Panel; the local-server block is shown or
        /// hidden as one unit through its Visible property.
        /// </summary>
        private static Panel MakeSection()
        {
            return new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0),
                BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// The top margin of 6 lines the label's text up with the NumericUpDown beside it in the
        /// limits grid.
        /// </summary>
        private static Label FieldLabel(string text)
        {
            return new Label
            {
                Text = text, AutoSize = true, Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 0, 0), ForeColor = AiReviewTheme.BodyText
            };
        }

        private void AiReviewSettingsDialog_Shown(object sender, EventArgs e)
        {
            // StartPosition=CenterParent can park the dialog off-screen when
            // PowerPoint's window is near a monitor edge.
            try
            {
                // The size is clamped first so that the position clamp below can fit the whole
                // window in the working area.
                Rectangle work = Screen.FromControl(this).WorkingArea;
                int width = Math.Min(Width, work.Width);
                int height = Math.Min(Height, work.Height);
                if (width != Width || height != Height) Size = new Size(width, height);
                // Example: working area from 0 to 1920 wide, Left 1700, Width 524: Min(1700, 1396)
                // is 1396 and Max(0, 1396) is 1396, so the right edge lands on the screen edge.
                int x = Math.Max(work.Left, Math.Min(Left, work.Right - Width));
                int y = Math.Max(work.Top, Math.Min(Top, work.Bottom - Height));
                Location = new Point(x, y);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs once, with the handlers muted, and then applies the saved provider's UI outside the
        /// try block.
        /// </summary>
        private void LoadFromSettings()
        {
            _initializing = true;
            try
            {
                // Reads a key for every AiProvider value, so _keys holds an entry for each
                // provider, even an empty one.
                foreach (AiProvider provider in Enum.GetValues(typeof(AiProvider)))
                    _keys[provider] = _settings.GetApiKey(provider);
                _models[AiProvider.Anthropic] = _settings.AnthropicModel;
                _models[AiProvider.OpenAI] = _settings.OpenAIModel;
                _models[AiProvider.Gemini] = _settings.GeminiModel;
                _models[AiProvider.LocalOpenAiCompatible] = _settings.LocalModel;
                _endpointText.Text = _settings.LocalEndpoint;
                // NumericUpDown throws when Value is set outside its Minimum and Maximum, so
                // stored values are clamped; a stored timeout of 10 becomes 30.
                _maxTokensNum.Value = Clamp(_settings.MaxOutputTokens, (int)_maxTokensNum.Minimum, (int)_maxTokensNum.Maximum);
                _timeoutNum.Value = Clamp(_settings.TimeoutSeconds, (int)_timeoutNum.Minimum, (int)_timeoutNum.Maximum);
                _maxFindingsNum.Value = Clamp(_settings.MaxFindings, (int)_maxFindingsNum.Minimum, (int)_maxFindingsNum.Maximum);
                _efforts[_settings.Provider] = _settings.Effort;
                _processingMode = _settings.ProcessingMode;
                _extendedCacheCheck.Checked = _settings.ExtendedCache;
                _advisorCheck.Checked = _settings.UseAdvisor;
                _advisorModelCombo.Text = _settings.AdvisorModel ?? "";
                // Set before SelectedIndex. The SelectedIndexChanged handler returns early because
                // _initializing is set, so ApplyProviderUi is called by hand below.
                _currentProvider = _settings.Provider;
                _providerCombo.SelectedIndex = (int)_settings.Provider;
            }
            finally
            {
                _initializing = false;
            }
            ApplyProviderUi(_settings.Provider);
        }

        private void ProviderCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_initializing) return;
            // Stashing must come before _currentProvider changes, or the old provider's inputs
            // would be filed under the new provider.
            StashCurrentProviderInputs();
            _currentProvider = (AiProvider)_providerCombo.SelectedIndex;
            ApplyProviderUi(_currentProvider);
        }

        /// <summary>
        /// This has no _initializing check, so it runs on every keystroke and on every change the
        /// code makes to the model text, including during discovery.
        /// </summary>
        private void ModelCombo_TextChanged(object sender, EventArgs e)
        {
            UpdatePriceLabel();
            UpdateTokenCeiling();
            RefreshProcessingModes();
        }

        private void ModeCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_initializing) return;
            // Guards against SelectedIndex -1 while the items are cleared and refilled.
            if (_modeCombo.SelectedIndex >= 0 && _modeCombo.SelectedIndex < _modeValues.Count)
                _processingMode = _modeValues[_modeCombo.SelectedIndex];
            UpdateModeHint();
            UpdatePriceLabel();
        }

        private void StashCurrentProviderInputs()
        {
            // Values are trimmed here, so the cached keys and models never carry edge whitespace.
            _keys[_currentProvider] = _keyText.Text.Trim();
            _models[_currentProvider] = _modelCombo.Text.Trim();
            _efforts[_currentProvider] = SelectedEffort();
        }

        /// <summary>
        /// Redraws every provider-dependent control. RefreshProcessingModes runs before
        /// UpdatePriceLabel because the price depends on _processingMode.
        /// </summary>
        private void ApplyProviderUi(AiProvider provider)
        {
            _keyLabel.Text = provider == AiProvider.LocalOpenAiCompatible ? "API key (optional):" : "API key:";
            _keyText.Text = _keys.TryGetValue(provider, out string key) ? key : "";

            _modelCombo.Items.Clear();
            // TryGetValue leaves suggestions null for the local provider, which has no entry.
            ModelSuggestions.TryGetValue(provider, out string[] suggestions);
            if (suggestions != null) _modelCombo.Items.AddRange(suggestions);
            if (provider == AiProvider.Gemini)
            {
                // Preview models are retired with short notice — editable
                // dropdowns accumulate dead entries, so the list is curated.
                _modelCombo.DropDownStyle = ComboBoxStyle.DropDownList;
                // Forcing index 0 also overwrites the cached Gemini model, so a saved Gemini model
                // other than the first entry is replaced.
                _modelCombo.SelectedIndex = 0;
                _models[provider] = suggestions[0];
            }
            else
            {
                _modelCombo.DropDownStyle = ComboBoxStyle.DropDown;
                // Falls back to the first suggestion, or to empty text for a provider without
                // suggestions, when no model is cached for that provider.
                _modelCombo.Text = _models.TryGetValue(provider, out string model) && !string.IsNullOrEmpty(model)
                    ? model
                    : (suggestions != null && suggestions.Length > 0 ? suggestions[0] : "");
            }

            _localPanel.Visible = provider == AiProvider.LocalOpenAiCompatible;
            _testButton.Text = provider == AiProvider.LocalOpenAiCompatible
                ? "Test selected model"
                : "Test Connection";
            // The local label is longer, so the button is widened from 130 to 145 pixels.
            _testButton.Width = provider == AiProvider.LocalOpenAiCompatible ? 145 : 130;
            if (provider == AiProvider.LocalOpenAiCompatible)
                UpdateLocalPrivacyHint();

            RefreshEffortOptions(provider);
            bool hasEffort = AiRequestOptions.SupportsEffort(provider);
            _effortCombo.Enabled = hasEffort;
            _effortHint.Text = hasEffort
                ? "How long the model thinks before answering. Higher levels catch subtler cross-slide problems but spend more output tokens."
                : "Not available for this provider — the model's own default is used.";

            bool claude = provider == AiProvider.Anthropic;
            _extendedCacheCheck.Enabled = claude;
            _advisorCheck.Enabled = claude;
            // The advisor model box is enabled only when both the provider is Claude and the box
            // is ticked, the same rule the check box's handler applies.
            _advisorModelCombo.Enabled = claude && _advisorCheck.Checked;

            RefreshProcessingModes();
            _testResultLabel.Text = "";
            UpdatePriceLabel();
            UpdateTokenCeiling();
        }

        /// <summary>
        /// Returns early if reached before the limits controls exist. Lowering Maximum also pulls
        /// Value down; for example, a ceiling of 64000 with a value of 128000 leaves 64000.
        /// </summary>
        private void UpdateTokenCeiling()
        {
            if (_maxTokensNum == null || _modelCombo == null) return;
            int ceiling = AiRequestOptions.MaxOutputTokensFor(_currentProvider, _modelCombo.Text);
            _maxTokensNum.Maximum = ceiling;
            if (_maxTokensNum.Value > ceiling) _maxTokensNum.Value = ceiling;
            _toolTip.SetToolTip(_maxTokensNum,
                "Hard combined ceiling for hidden reasoning and the visible answer.\n" +
                "This model supports up to " + ceiling.ToString("N0") + " tokens in Velrinex; no hidden reserve is added.");
        }

        /// <summary>
        /// Picks a selection in order: the stashed effort, then the provider default (Medium for
        /// Gemini, Off otherwise). Example: a saved Gemini effort of ExtraHigh is not in the Gemini
        /// list, so it falls back to Medium at index 2.
        /// </summary>
        private void RefreshEffortOptions(AiProvider provider)
        {
            _effortValues = provider == AiProvider.Gemini ? GeminiEffortValues : StandardEffortValues;
            if (!_efforts.TryGetValue(provider, out AiReviewEffort current))
                current = provider == AiProvider.Gemini ? AiReviewEffort.Medium : AiReviewEffort.Off;
            int index = Array.IndexOf(_effortValues, current);
            if (index < 0) index = Array.IndexOf(_effortValues, provider == AiProvider.Gemini ? AiReviewEffort.Medium : AiReviewEffort.Off);
            _effortCombo.Items.Clear();
            foreach (AiReviewEffort level in _effortValues)
                _effortCombo.Items.Add(AiRequestOptions.DisplayName(level));
            // Math.Max keeps the index at 0 or above if even the default is missing from the list.
            _effortCombo.SelectedIndex = Math.Max(0, index);
        }

        /// <summary>
        /// Only processing modes the provider supports for the selected model
        /// are offered, so the dropdown never shows a tier a request would
        /// then be refused for.
        /// </summary>
        private void RefreshProcessingModes()
        {
            // The mode list is built from what AiRequestOptions.SupportsMode accepts for this
            // provider and this trimmed model text.
            string model = _modelCombo.Text.Trim();
            var supported = new List<AiProcessingMode>();
            foreach (AiProcessingMode mode in Enum.GetValues(typeof(AiProcessingMode)))
            {
                if (AiRequestOptions.SupportsMode(_currentProvider, mode, model)) supported.Add(mode);
            }
            // When the list is unchanged, the combo is left alone, so typing a model name does not
            // reset the user's choice.
            if (SameModes(supported, _modeValues))
            {
                UpdateModeHint();
                return;
            }
            // The prior flag value is restored rather than cleared, because this can run while
            // discovery already has _initializing set.
            bool wasInitializing = _initializing;
            _initializing = true;
            try
            {
                _modeValues = supported;
                _modeCombo.Items.Clear();
                foreach (AiProcessingMode mode in supported)
                    _modeCombo.Items.Add(AiRequestOptions.DisplayName(mode));
                // Keeps the current mode if it is still offered, else uses Standard, else the
                // first entry. Example: Batch chosen, then a model without Batch support falls
                // back to Standard.
                int index = supported.IndexOf(_processingMode);
                if (index < 0) index = supported.IndexOf(AiProcessingMode.Standard);
                if (index < 0) index = 0;
                _modeCombo.SelectedIndex = index;
                _processingMode = supported[index];
            }
            finally
            {
                _initializing = wasInitializing;
            }
            UpdateModeHint();
        }

        /// <summary>
        /// The comparison is order-sensitive, so the same modes in a different order count as a
        /// change and rebuild the combo.
        /// </summary>
        private static bool SameModes(List<AiProcessingMode> a, List<AiProcessingMode> b)
        {
            if (a == null || b == null || a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        private void UpdateModeHint()
        {
            switch (_processingMode)
            {
                case AiProcessingMode.Batch:
                    _modeHint.Text = "Submitted asynchronously at half price. Results usually arrive in minutes; the review dialog waits and can be cancelled.";
                    break;
                case AiProcessingMode.Flex:
                    _modeHint.Text = "Batch-rate pricing on a normal request, in exchange for slower responses. Raise the timeout above if runs are cut short.";
                    break;
                case AiProcessingMode.Priority:
                    _modeHint.Text = "Premium tier: the same model at higher throughput, billed above list price. Cost estimates for this tier are approximate.";
                    break;
                default:
                    // Only Anthropic and OpenAI are described as having other tiers; other
                    // providers get the no-other-tier wording.
                    _modeHint.Text = (_currentProvider == AiProvider.Anthropic || _currentProvider == AiProvider.OpenAI)
                        ? "Normal synchronous request at list price."
                        : "Normal synchronous request — this provider offers no other tier.";
                    break;
            }
        }

        private void UpdatePriceLabel()
        {
            // The local provider skips the pricing lookup entirely.
            if (_currentProvider == AiProvider.LocalOpenAiCompatible)
            {
                _priceLabel.Text = "Local model — no per-token API cost.";
                return;
            }
            var rates = AiCostEstimator.TryGetPricing(_modelCombo.Text.Trim(), _processingMode,
                out double inputPerMillion, out double outputPerMillion);
            if (rates)
            {
                // Adds a suffix only when the mode's multiplier is below 1.0; it is built from the
                // first word of the mode's display name in lower case, so a name whose first word
                // is "Flex" gives "flex discount".
                string suffix = AiRequestOptions.CostMultiplier(_processingMode) < 1.0
                    ? " (before the " + AiRequestOptions.DisplayName(_processingMode).Split(' ')[0].ToLowerInvariant() + " discount)"
                    : "";
                _priceLabel.Text = $"≈ ${inputPerMillion} in / ${outputPerMillion} out per 1M tokens{suffix}. " +
                                   "Smaller models cost less; frontier models catch subtler issues.";
            }
            else
            {
                _priceLabel.Text = "Pricing unknown for this model — cost estimates will be unavailable.";
            }
        }

        private void EndpointText_TextChanged(object sender, EventArgs e)
        {
            // The null check covers TextChanged firing before the status label exists;
            // _initializing mutes the message when discovery writes the normalized endpoint.
            if (_localStatusLabel != null && !_initializing)
            {
                _localStatusLabel.ForeColor = Color.DimGray;
                _localStatusLabel.Text = "Endpoint changed. Refresh models when the server is ready.";
            }
            UpdateLocalPrivacyHint();
        }

        private void UpdateLocalPrivacyHint()
        {
            if (_localPrivacyLabel == null || _endpointText == null) return;
            // The wording depends on whether AiLocalModelSupport treats the endpoint text as a
            // loopback address.
            _localPrivacyLabel.Text = AiLocalModelSupport.LooksLoopback(_endpointText.Text)
                ? "On-device: extracted deck text stays on this PC."
                : "Private network: extracted deck text leaves this PC. Public endpoints are blocked.";
        }

        private async void RefreshModelsButton_Click(object sender, EventArgs e)
        {
            AiReviewSettings working;
            try
            {
                // BuildWorkingSettings also stashes the visible inputs, and any exception it
                // throws is shown in the status label.
                working = BuildWorkingSettings();
            }
            catch (Exception ex)
            {
                _localStatusLabel.ForeColor = Color.Firebrick;
                _localStatusLabel.Text = ex.Message;
                return;
            }

            if (string.IsNullOrWhiteSpace(working.LocalEndpoint))
            {
                _localStatusLabel.ForeColor = Color.Firebrick;
                _localStatusLabel.Text = "Enter the local server endpoint first.";
                return;
            }

            // The model text is captured before the await so that a typed model can be put back
            // after the list is rebuilt.
            string current = _modelCombo.Text.Trim();
            _refreshModelsButton.Enabled = false;
            _localStatusLabel.ForeColor = Color.DimGray;
            _localStatusLabel.Text = "Refreshing models...";
            LocalModelDiscoveryResult result;
            try
            {
                // Discovery runs on a pool thread without cancellation; the code after the await
                // resumes on the UI thread.
                result = await Task.Run(() => AiProviderClient.DiscoverLocalModels(working, CancellationToken.None));
            }
            catch (Exception ex)
            {
                result = new LocalModelDiscoveryResult { Success = false, Message = ex.Message };
            }
            // The form may have been closed while waiting, so no controls are touched after that.
            if (IsDisposed) return;

            _refreshModelsButton.Enabled = true;
            if (!result.Success)
            {
                _localStatusLabel.ForeColor = Color.Firebrick;
                _localStatusLabel.Text = result.Message ?? "Model discovery failed.";
                return;
            }

            _initializing = true;
            try
            {
                _modelCombo.Items.Clear();
                foreach (string model in result.Models) _modelCombo.Items.Add(model);
                // Keeps the typed model if there is one, auto-selects the only model if exactly
                // one was found, and otherwise leaves the text empty.
                if (!string.IsNullOrEmpty(current))
                    _modelCombo.Text = current;
                else if (result.Models.Count == 1)
                    _modelCombo.Text = result.Models[0];
                else
                    _modelCombo.Text = "";
                // Writes the local model straight into the cache, because the mode and provider
                // handlers are muted here.
                _models[AiProvider.LocalOpenAiCompatible] = _modelCombo.Text.Trim();
                if (!string.IsNullOrEmpty(result.NormalizedEndpoint))
                    _endpointText.Text = result.NormalizedEndpoint;
            }
            finally
            {
                _initializing = false;
            }

            // Matches case-insensitively; a typed "Llama" counts as reported if the server lists
            // "llama".
            bool preservedMissing = !string.IsNullOrEmpty(current) &&
                !result.Models.Exists(model => string.Equals(model, current, StringComparison.OrdinalIgnoreCase));
            _localStatusLabel.ForeColor = preservedMissing ? Color.DarkGoldenrod : Color.FromArgb(0, 110, 0);
            _localStatusLabel.Text = preservedMissing
                ? result.Message + " The typed model was preserved but was not reported by the server."
                : result.Message + (result.Models.Count > 1 && string.IsNullOrEmpty(current) ? " Choose a model above." : "");
            UpdateLocalPrivacyHint();
        }

        /// <summary>
        /// Starts from freshly loaded settings so fields that the form does not show keep their
        /// stored values. Cloud models overwrite only when non-empty, while the local model is
        /// copied even when empty. Every cached key is written back, and the advisor model only
        /// when its text is not blank.
        /// </summary>
        private AiReviewSettings BuildWorkingSettings()
        {
            StashCurrentProviderInputs();
            AiReviewSettings working = AiReviewSettings.Load();
            working.Provider = _currentProvider;
            if (_models.TryGetValue(AiProvider.Anthropic, out string anthropicModel) && !string.IsNullOrEmpty(anthropicModel))
                working.AnthropicModel = anthropicModel;
            if (_models.TryGetValue(AiProvider.OpenAI, out string openAiModel) && !string.IsNullOrEmpty(openAiModel))
                working.OpenAIModel = openAiModel;
            if (_models.TryGetValue(AiProvider.Gemini, out string geminiModel) && !string.IsNullOrEmpty(geminiModel))
                working.GeminiModel = geminiModel;
            working.LocalModel = _models.TryGetValue(AiProvider.LocalOpenAiCompatible, out string localModel)
                ? localModel
                : "";
            working.LocalEndpoint = _endpointText.Text.Trim();
            working.MaxOutputTokens = (int)_maxTokensNum.Value;
            working.TimeoutSeconds = (int)_timeoutNum.Value;
            working.MaxFindings = (int)_maxFindingsNum.Value;
            working.Effort = SelectedEffort();
            working.ProcessingMode = _processingMode;
            working.ExtendedCache = _extendedCacheCheck.Checked;
            working.UseAdvisor = _advisorCheck.Checked;
            if (!string.IsNullOrWhiteSpace(_advisorModelCombo.Text))
                working.AdvisorModel = _advisorModelCombo.Text.Trim();
            foreach (KeyValuePair<AiProvider, string> pair in _keys)
                working.SetApiKey(pair.Key, pair.Value);
            return working;
        }

        private AiReviewEffort SelectedEffort()
        {
            int index = _effortCombo.SelectedIndex;
            // An out-of-range index, such as -1 with nothing selected, maps to Off.
            if (index < 0 || index >= _effortValues.Length) return AiReviewEffort.Off;
            return _effortValues[index];
        }

        private async void TestButton_Click(object sender, EventArgs e)
        {
            AiReviewSettings working;
            try
            {
                working = BuildWorkingSettings();
            }
            catch (Exception ex)
            {
                _testResultLabel.ForeColor = Color.Firebrick;
                _testResultLabel.Text = "Error: " + ex.Message;
                return;
            }
            // Checks first, so no request is sent without a key, or for the local provider without
            // an endpoint and a model.
            if (!working.IsConfigured)
            {
                _testResultLabel.ForeColor = Color.Firebrick;
                if (working.Provider == AiProvider.LocalOpenAiCompatible)
                    _testResultLabel.Text = string.IsNullOrWhiteSpace(working.LocalEndpoint)
                        ? "Enter the local server endpoint first."
                        : "Select or type a local model first.";
                else
                    _testResultLabel.Text = "Enter an API key first.";
                return;
            }

            _testButton.Enabled = false;
            _testResultLabel.ForeColor = Color.DimGray;
            _testResultLabel.Text = "Testing…";
            AiTestResult result;
            try
            {
                // The provider call runs off the UI thread; exceptions become a failed result so
                // the button is re-enabled below.
                result = await Task.Run(() => AiProviderClient.TestConnection(working));
            }
            catch (Exception ex)
            {
                result = new AiTestResult { Success = false, Message = ex.Message };
            }
            if (IsDisposed) return;

            _testButton.Enabled = true;
            _testResultLabel.ForeColor = result.Success ? Color.FromArgb(0, 110, 0) : Color.Firebrick;
            _testResultLabel.Text = result.Message ?? (result.Success ? "Connected." : "Test failed.");
            // The label truncates with an ellipsis, so the full message is also set as its
            // tooltip.
            _toolTip.SetToolTip(_testResultLabel, result.Message ?? "");
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            try
            {
                // DialogResult is set and the form closed only after Save returns; a thrown
                // exception keeps the form open with the user's edits.
                BuildWorkingSettings().Save();
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not save settings: " + ex.Message, "Velrinex Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Example: Clamp(10, 30, 1800) is 30, Clamp(2000, 30, 1800) is 1800, and Clamp(120, 30,
        /// 1800) is 120.
        /// </summary>
        private static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);
    }
}

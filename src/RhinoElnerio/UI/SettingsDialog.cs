/*
 * Declares the state of a partial Eto Forms settings window. It holds a Config property that only
 * this class can replace, plus the controls, flags and cached strings that the class's other parts
 * work on. It also defines three string constants for access modes. Fields marked readonly must be
 * assigned in a constructor of this class. The rest, such as the CLI model drop-down and the
 * telemetry and watch controls, can be created or replaced later.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using RhinoElnerio.AI;

namespace RhinoElnerio.UI
{
    /// <summary>
    /// Settings Dialog - Configure AI provider, model, and API key
    /// </summary>
    public partial class SettingsDialog : Form
    {
        /// <summary>
        /// Outside code can only read Config, while members of this class in any of its partial
        /// files can replace it.
        /// </summary>
        public AIConfig Config { get; private set; }
        /// <summary>
        /// The escape names one code point outside the Basic Multilingual Plane, so the .NET string
        /// holds two UTF-16 chars as a surrogate pair, and a Length check on it returns 2, not 1.
        /// </summary>
        private const string EyeIcon = "\U0001F441";
        private const string DefaultProxyUrl = "https://proxy.example/v1/chat";
        private readonly TextBox _proxyUrlBox;
        private readonly TextBox _emailBox;
        private readonly PasswordBox _tokenBox;
        private readonly TextBox _tokenVisibleBox;
        private readonly Button _tokenVisibilityButton;
        private readonly DropDown _accessModeDrop;
        private readonly Label _accessModeHintLabel;
        private readonly StackLayout _hostedSection;
        private readonly DropDown _byokProviderDrop;
        private readonly DropDown _byokModelDrop;
        private readonly DropDown _chatThemeDrop;
        private readonly PasswordBox _byokApiKeyBox;
        private readonly TextBox _byokApiKeyVisibleBox;
        private readonly Button _byokApiKeyVisibilityButton;
        private readonly TextBox _byokBaseUrlBox;
        private readonly StackLayout _byokSection;
        private readonly StackLayout _localCliSection;
        private readonly Panel _cliAssistantPanel;
        private readonly Button _saveButton;
        private readonly DropDown _localCliProviderDrop;
        private DropDown _cliModelDrop;
        private bool _cliModelShowsCodex;
        private bool _syncingCliModel;
        private readonly StackLayout _agentCliSection;
        private readonly TextBox _agentCliPathBox;
        private readonly StackLayout _codexSection;
        private readonly TextBox _codexCliPathBox;
        private readonly Label _subscriptionNoteLabel;
        private readonly CheckBox _preferExecutePlanCheck;
        private readonly Label _currentModeLabel;
        private CheckBox _telemetryOptInCheck;
        private CheckBox _scriptExecutionCheck;
        private Label _telemetryStateLabel;
        private Label _telemetryLastSyncLabel;
        private readonly StackLayout _mcpConfigSection;
        private readonly Label _hostedTestResultLabel;
        private readonly Label _byokTestResultLabel;
        private readonly Label _cliTestResultLabel;
        private readonly Label _codexTestResultLabel;
        /// <summary>
        /// These bool flags start as false until code in this class sets them.
        /// </summary>
        private bool _byokApiKeyVisible;
        private bool _syncingByokApiKey;
        private bool _tokenVisible;
        private bool _syncingToken;
        /// <summary>
        /// Starts at 0 until it is assigned.
        /// </summary>
        private int _lastByokProviderIndex;
        /// <summary>
        /// Each cached key string is null until it is assigned, so code that reads one must handle
        /// null as well as empty.
        /// </summary>
        private string _cachedOpenAiKey;
        private string _cachedAnthropicKey;
        private string _cachedOpenRouterKey;
        private string _cachedDeepSeekKey;
        private CheckBox _watchModeEnabledCheck;
        private Label _mcpStatusLabel;
        private Label _watchStatusLabel;
        private Label _sessionLabel;
        private Label _exportPathLabel;
        private Button _mcpToggleBtn;
        private Button _watchToggleBtn;
        private Button _exportToRepoBtn;
        private Label _exportToRepoHintLabel;

        /// <summary>
        /// These const values are compiled into each place in this class that reads them.
        /// </summary>
        private const string AccessModeDesktop = "desktop";
        private const string AccessModeByok = "byok";
        private const string AccessModeCli = "cli";
    }
}

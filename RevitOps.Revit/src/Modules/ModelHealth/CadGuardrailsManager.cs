/*
 * Enforces a drawing-import policy inside Revit through three hooks that all read one shared
 * policy. Command bindings take over the Import CAD and Full Explode commands, a dynamic model
 * updater inspects element additions and deletions for duplicate CAD imports and explode bursts,
 * and a family-loading handler checks family name and file size. Register installs these hooks
 * once and Unregister removes them. The policy lives in a lock-guarded field that LoadPolicyAsync
 * fills from the preset store and UpdatePolicyAsync writes to it, raising PolicyChanged after each
 * change; outcomes surface as dialogs, posted Revit failures and lines in a local log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RevitOps.Core.Abstractions;
using RevitOps.Core.Engines;
using RevitOps.Core.Models.Licensing;
using RevitOps.Core.Models.ModelHealth;

namespace RevitOps.Revit.Modules.ModelHealth;

/// <summary>
/// RevitOps Guardrails Lite Manager for CAD imports and Full Explode bursts.
/// Hooks into Revit event lifecycle (Updaters, Command Bindings, FamilyLoadingIntoDocument).
/// </summary>
public sealed class CadGuardrailsManager : IDisposable
{
    /// <summary>
    /// Combined with the add-in id to form the updater's identity, so registration and
    /// unregistration find the same updater each time.
    /// </summary>
    private static readonly Guid UpdaterGuid = new("8E2C6D79-41C1-4A1E-9B42-1F4A7D9B3C11");

    /// <summary>
    /// Fixed ids for the four failure definitions; keeping them constant lets TryRegisterFailure
    /// recognise a definition already in the registry, and the updater picks the Block or Warn id
    /// from the policy action.
    /// </summary>
    private static readonly FailureDefinitionId CadExplodeBlockFailureId = new(new Guid("C41F9A5E-77B4-4F92-8B35-6C4E8A31D201"));
    private static readonly FailureDefinitionId CadExplodeWarnFailureId = new(new Guid("C41F9A5E-77B4-4F92-8B35-6C4E8A31D202"));
    private static readonly FailureDefinitionId DuplicateCadBlockFailureId = new(new Guid("C41F9A5E-77B4-4F92-8B35-6C4E8A31D203"));
    private static readonly FailureDefinitionId DuplicateCadWarnFailureId = new(new Guid("C41F9A5E-77B4-4F92-8B35-6C4E8A31D204"));

    public const string PolicyCategory = "guardrails";
    public const string DefaultPolicyId = "default-guardrail-policy";

    private readonly IExportPresetStore _presetStore;
    private readonly ILicenseService? _licenseService;

    /// <summary>
    /// Guards only _currentPolicy; the registration flag and the one-shot command flags below are
    /// read and written without it.
    /// </summary>
    private readonly object _sync = new();
    private GuardrailPolicy _currentPolicy;
    /// <summary>
    /// Each binding is kept with its handler so Unregister can detach exactly the delegate that was
    /// attached.
    /// </summary>
    private readonly List<(AddInCommandBinding Binding, EventHandler<ExecutedEventArgs> Handler)> _commandBindings = [];

    private CadExplodeAndImportUpdater? _updater;
    private bool _isRegistered;
    /// <summary>The application Register bound the commands on; RepostCommand binds again through it.</summary>
    private UIControlledApplication? _registeredApp;
    /// <summary>
    /// One-shot pass flags: RepostCommand sets one just before posting a command, and a run of the
    /// matching handler before the next idle tick clears it and returns without checking or
    /// prompting, so a reposted command does not raise the dialog a second time.
    /// </summary>
    private bool _allowNextImportCadCommand;
    private bool _allowNextExplodeCommand;

    public CadGuardrailsManager(IExportPresetStore presetStore, ILicenseService? licenseService = null)
    {
        _presetStore = presetStore ?? throw new ArgumentNullException(nameof(presetStore));
        _licenseService = licenseService;
        // Starts from the built-in default so CurrentPolicy has a value before the preset store
        // has been read.
        _currentPolicy = CreateDefaultPolicy();
    }

    /// <summary>Current in-memory operational guardrail policy.</summary>
    public GuardrailPolicy CurrentPolicy
    {
        get
        {
            lock (_sync)
                return _currentPolicy;
        }
    }

    /// <summary>Fires when the operational policy is updated or loaded from preset store.</summary>
    public event EventHandler<GuardrailPolicy>? PolicyChanged;

    public void Dispose()
    {
        lock (_sync)
        {
            // Disposing the updater only releases its UpdaterId; taking it and its triggers out of
            // the registry is done in Unregister.
            _updater?.Dispose();
            _updater = null;
        }
    }

    public static GuardrailPolicy CreateDefaultPolicy()
    {
        // Every check defaults to Warn; the family size cap is 15 × 1024 × 1024 = 15,728,640
        // bytes, and the burst threshold of 250 means a change must add at least 250 tracked
        // primitives alongside a deletion before it counts as an explode.
        return new GuardrailPolicy(
            PolicyId: DefaultPolicyId,
            Name: "Firm Default CAD Guardrails",
            Enabled: true,
            OnCadFullExplode: GuardrailAction.Warn,
            OnDuplicateCadImport: GuardrailAction.Warn,
            ExplodeBurstElementThreshold: 250,
            LogViolationsLocally: true,
            OnNonStandardFamilyLoad: GuardrailAction.Warn,
            FamilyNameAllowedRegex: null,
            MaxFamilyFileSizeBytes: 15L * 1024 * 1024);
    }

    /// <summary>
    /// Loads the active policy from IExportPresetStore. Falls back to defaults on error.
    /// </summary>
    public async Task<GuardrailPolicy> LoadPolicyAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The policy is stored under one fixed id in the guardrails category, so the store
            // holds a single active policy for this manager.
            var stored = await _presetStore.LoadPresetAsync<GuardrailPolicy>(PolicyCategory, DefaultPolicyId, cancellationToken).ConfigureAwait(false);
            if (stored is not null)
            {
                lock (_sync)
                {
                    _currentPolicy = stored;
                }

                PolicyChanged?.Invoke(this, stored);
                return stored;
            }
        }
        catch
        {
            // Fall back to in-memory default policy
        }

        // Reached when the store returns nothing or the read throws; the policy already in memory,
        // default or previously set, stays in effect and PolicyChanged is not raised.
        return CurrentPolicy;
    }

    /// <summary>
    /// Updates the active in-memory policy and persists to IExportPresetStore.
    /// </summary>
    public async Task UpdatePolicyAsync(GuardrailPolicy policy, CancellationToken cancellationToken = default)
    {
        if (policy is null)
            throw new ArgumentNullException(nameof(policy));

        // Raises the burst threshold to at least 10 while the with expression copies every other
        // field: a requested 3 becomes 10, while 300 stays 300.
        var normalized = policy with { ExplodeBurstElementThreshold = Math.Max(10, policy.ExplodeBurstElementThreshold) };

        lock (_sync)
        {
            // The new policy takes effect in memory before the save, so a failed save leaves it
            // active for this session but not persisted.
            _currentPolicy = normalized;
        }

        try
        {
            await _presetStore.SavePresetAsync(PolicyCategory, DefaultPolicyId, normalized, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Forced into the log so the failed save is recorded even when the policy turns local
            // logging off.
            WriteGuardrailLog($"WARN PolicySaveFailed: {ex.Message}", forceLog: true);
        }

        PolicyChanged?.Invoke(this, normalized);
    }

    /// <summary>
    /// Registers the updater, command bindings, and Family load hook. Idempotent.
    /// </summary>
    public void Register(UIControlledApplication app)
    {
        if (app is null)
            throw new ArgumentNullException(nameof(app));

        // Later calls return at once, so hooks and bindings are not attached twice while
        // registered.
        if (_isRegistered)
            return;

        // Kick off async policy loading early
        _ = Task.Run(async () =>
        {
            // The load runs on a pool thread and is not awaited, so registration goes on with the
            // default policy until the stored one arrives and replaces it.
            try
            {
                await LoadPolicyAsync().ConfigureAwait(false);
            }
            catch
            {
                // best-effort
            }
        });

        // Failure definitions are created before the updater that posts them; Revit accepts new
        // failure definitions only during application startup, so Register belongs in startup
        // code.
        RegisterFailureDefinitions();
        RegisterUpdater(app);
        RegisterCommandBindings(app);

        // Subscribe to FamilyLoadingIntoDocument
        app.ControlledApplication.FamilyLoadingIntoDocument += OnFamilyLoadingIntoDocument;

        // Set even if some hooks are missing, because the updater and binding helpers catch and
        // log their own errors instead of throwing.
        _isRegistered = true;
        _registeredApp = app;
    }

    public void Unregister(UIControlledApplication app)
    {
        // Does nothing unless Register completed, so a second call is harmless.
        if (!_isRegistered)
            return;

        try
        {
            app.ControlledApplication.FamilyLoadingIntoDocument -= OnFamilyLoadingIntoDocument;
        }
        catch { /* no-op */ }

        try
        {
            if (_updater is not null)
            {
                var id = _updater.GetUpdaterId();
                // Triggers are removed before unregistering, the same order RegisterUpdater uses
                // to clear a stale registration.
                if (UpdaterRegistry.IsUpdaterRegistered(id))
                {
                    UpdaterRegistry.RemoveAllTriggers(id);
                    UpdaterRegistry.UnregisterUpdater(id);
                }

                // Cleared whether or not the registry still held it, so a later Register builds a
                // fresh updater.
                _updater = null;
            }
        }
        catch (Exception ex)
        {
            WriteGuardrailLog($"WARN UpdaterUnregister: {ex.Message}", forceLog: true);
        }

        foreach (var (binding, handler) in _commandBindings)
        {
            try
            {
                binding.Executed -= handler;
                // The binding itself is removed too, so the built-in command runs again and a
                // later Register can bind it afresh.
                app.RemoveAddInCommandBinding(binding.RevitCommandId);
            }
            catch { /* no-op */ }
        }

        _commandBindings.Clear();
        _isRegistered = false;
        _registeredApp = null;
    }

    /// <summary>
    /// Whether the guardrails module is enabled in policy and licensed.
    /// </summary>
    private bool IsGuardrailsActive(out GuardrailPolicy policy)
    {
        // The policy is read once under the lock and handed back through out, so callers act on
        // the same snapshot they checked.
        policy = CurrentPolicy;
        if (!policy.Enabled)
            return false;

        // Licensing is checked only when a license service was supplied; without one, the policy's
        // Enabled flag alone decides.
        if (_licenseService is not null && !_licenseService.IsFeatureEnabled(ProductFeature.GuardrailsLite))
            return false;

        return true;
    }

    // --- Family Load Guardrail Handler ---

    private void OnFamilyLoadingIntoDocument(object? sender, FamilyLoadingIntoDocumentEventArgs e)
    {
        try
        {
            // Inactive guardrails or an Allow action for families skip all work, including the
            // file size lookup.
            if (!IsGuardrailsActive(out var policy) || policy.OnNonStandardFamilyLoad == GuardrailAction.Allow)
                return;

            long? fileSize = null;
            // Builds the expected .rfa path from the event's folder and name, adding the extension
            // when missing: folder lib with name Door gives lib\Door.rfa, while Door.RFA is used
            // as is. If either value is blank or the file is absent, the size stays null.
            if (!string.IsNullOrWhiteSpace(e.FamilyPath) && !string.IsNullOrWhiteSpace(e.FamilyName))
            {
                var assumedRfaPath = e.FamilyName.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase)
                    ? Path.Combine(e.FamilyPath, e.FamilyName)
                    : Path.Combine(e.FamilyPath, e.FamilyName + ".rfa");

                if (File.Exists(assumedRfaPath))
                {
                    fileSize = new FileInfo(assumedRfaPath).Length;
                }
            }

            // FamilyLoadPolicyEvaluator decides compliance, the violation texts and the effective
            // action from the name, optional size and policy; this handler only acts on that
            // result.
            var evaluation = FamilyLoadPolicyEvaluator.Evaluate(e.FamilyName, fileSize, policy);

            if (evaluation.IsCompliant)
                return;

            // Bulleted lines for the dialog body; the log line below joins the same violations
            // with " | " on one line.
            var violationString = string.Join(Environment.NewLine, evaluation.Violations.Select(v => "• " + v));
            // The tag carries the effective action in upper case, for example FAMILY_LOAD_BLOCK,
            // and is written only when the policy turns local logging on.
            WriteGuardrailLog($"FAMILY_LOAD_{evaluation.EffectiveAction.ToString().ToUpperInvariant()}: '{e.FamilyName}' — {string.Join(" | ", evaluation.Violations)}", forceLog: policy.LogViolationsLocally);

            if (evaluation.EffectiveAction == GuardrailAction.Block)
            {
                // The load is cancelled only when the event allows it; the block dialog is shown
                // in both cases.
                if (e.Cancellable)
                {
                    e.Cancel();
                }

                var hardDialog = new TaskDialog("RevitOps Guardrails — Family Load Blocked")
                {
                    MainInstruction = $"Blocked loading non-standard family '{e.FamilyName}'.",
                    MainContent = $"{violationString}{Environment.NewLine}{Environment.NewLine}Update the family name/size or adjust Guardrails Lite policy in Model Health.",
                    CommonButtons = TaskDialogCommonButtons.Close
                };
                hardDialog.Show();
            }
            else if (evaluation.EffectiveAction == GuardrailAction.Warn)
            {
                // A warning prompts only when the load can be cancelled; otherwise it is only
                // logged.
                if (e.Cancellable)
                {
                    var softDialog = new TaskDialog("RevitOps Guardrails — Non-Standard Family Warning")
                    {
                        MainInstruction = $"Family '{e.FamilyName}' violates firm loading conventions.",
                        MainContent = $"{violationString}{Environment.NewLine}{Environment.NewLine}Do you want to continue loading this family anyway?",
                        CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                        DefaultButton = TaskDialogResult.No
                    };

                    // Any answer other than Yes, including closing the dialog, cancels the load,
                    // in line with the No default.
                    if (softDialog.Show() != TaskDialogResult.Yes)
                    {
                        e.Cancel();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Errors in evaluation or in the dialogs are force-logged and kept from propagating
            // out of the event.
            WriteGuardrailLog($"WARN FamilyLoadingGuardrailError: {ex.Message}", forceLog: true);
        }
    }

    // --- Internal Setup Methods ---

    private static void RegisterFailureDefinitions()
    {
        // Block variants are errors and Warn variants are warnings; an error-severity failure must
        // be resolved or cancelled by the user, while a warning can be dismissed.
        TryRegisterFailure(CadExplodeBlockFailureId, FailureSeverity.Error,
            "RevitOps Guardrail Blocked: Full Explode of CAD imports is disabled by firm policy. Link CAD or explode in a clean staging file instead.");

        TryRegisterFailure(CadExplodeWarnFailureId, FailureSeverity.Warning,
            "RevitOps Guardrail Warning: Large CAD explode burst detected. Consider Undoing (Ctrl+Z) and using Linked CAD to preserve model health.");

        TryRegisterFailure(DuplicateCadBlockFailureId, FailureSeverity.Error,
            "RevitOps Guardrail Blocked: A CAD import with the same name already exists in this model.");

        TryRegisterFailure(DuplicateCadWarnFailureId, FailureSeverity.Warning,
            "RevitOps Guardrail Warning: Duplicate CAD import detected with the same file name as an existing CAD instance.");
    }

    private static void TryRegisterFailure(FailureDefinitionId id, FailureSeverity severity, string message)
    {
        try
        {
            var registry = Autodesk.Revit.ApplicationServices.Application.GetFailureDefinitionRegistry();
            // Only definitions absent from the registry are created, so repeated calls do not
            // create an id twice; any exception leaves that definition unregistered and is
            // swallowed.
            var existing = registry.FindFailureDefinition(id);
            if (existing is null)
            {
                FailureDefinition.CreateFailureDefinition(id, severity, message);
            }
        }
        catch { /* no-op */ }
    }

    private void RegisterUpdater(UIControlledApplication app)
    {
        try
        {
            // The policy provider returns null when guardrails are disabled or unlicensed, which
            // tells the updater to do nothing; the log delegate routes its entries through
            // WriteGuardrailLog.
            _updater = new CadExplodeAndImportUpdater(app.ActiveAddInId, () =>
            {
                if (!IsGuardrailsActive(out var p))
                    return null;
                return p;
            }, WriteGuardrailLog);

            var updaterId = _updater.GetUpdaterId();
            // A registration left under the same id is cleared first, since registering an id that
            // is already registered throws.
            if (UpdaterRegistry.IsUpdaterRegistered(updaterId))
            {
                UpdaterRegistry.RemoveAllTriggers(updaterId);
                UpdaterRegistry.UnregisterUpdater(updaterId);
            }

            // The second argument marks the updater optional, so opening an affected document
            // without this add-in raises no missing-updater prompt.
            UpdaterRegistry.RegisterUpdater(_updater, true);

            // 1. Add trigger for ImportInstance additions and deletions (to detect duplicates and sudden bursts)
            var importInstanceFilter = new ElementClassFilter(typeof(ImportInstance));
            // Deletions of imports are watched too, so a change that removes an import while
            // adding primitives reaches Execute with both id lists filled.
            UpdaterRegistry.AddTrigger(updaterId, importInstanceFilter, Element.GetChangeTypeElementAddition());
            UpdaterRegistry.AddTrigger(updaterId, importInstanceFilter, Element.GetChangeTypeElementDeletion());

            // 2. Add trigger for batch additions of curve elements, text notes, and filled regions (catching native CAD Explodes)
            var primitivesFilter = new ElementMulticlassFilter(new List<Type>
            {
                typeof(CurveElement),
                typeof(TextNote),
                typeof(FilledRegion)
            });
            // Only additions are tracked here; CurveElement covers detail and model curves, which
            // CheckExplodeBurst then counts by their concrete types.
            UpdaterRegistry.AddTrigger(updaterId, primitivesFilter, Element.GetChangeTypeElementAddition());
        }
        catch (Exception ex)
        {
            // _updater may already be assigned when a later step in this block fails.
            WriteGuardrailLog($"WARN UpdaterRegisterFailed: {ex.Message}", forceLog: true);
        }
    }

    private void RegisterCommandBindings(UIControlledApplication app)
    {
        // 1. Link/Import CAD command
        var importCadCommandId = RevitCommandId.LookupPostableCommandId(PostableCommand.ImportCAD);
        TryBindCommand(app, importCadCommandId, OnImportCadCommandExecuted);

        // 2. CAD Full Explode command
        var explodeCommandId = RevitCommandId.LookupCommandId("ID_OBJECTS_IMPORT_EXPLODE_FULL");
        // Two command names are tried for Full Explode and both route to the same handler; any
        // name that does not resolve or cannot be bound is skipped by TryBindCommand.
        TryBindCommand(app, explodeCommandId, OnCadExplodeCommandExecuted);

        // 3. Legacy binding name fallback
        var legacyExplodeCommandId = RevitCommandId.LookupCommandId("ID_EXPLODE_FULL");
        TryBindCommand(app, legacyExplodeCommandId, OnCadExplodeCommandExecuted);
    }

    private void TryBindCommand(UIControlledApplication app, RevitCommandId? commandId, EventHandler<ExecutedEventArgs> handler)
    {
        // A null id means the lookup found no such command; CanHaveBinding excludes commands Revit
        // does not let add-ins override.
        if (commandId is null || !commandId.CanHaveBinding)
            return;

        try
        {
            // Once bound, Revit runs the Executed handler in place of the built-in command, so the
            // command's own behaviour happens only through a repost.
            var binding = app.CreateAddInCommandBinding(commandId);
            binding.Executed += handler;
            _commandBindings.Add((binding, handler));
        }
        catch (Exception ex)
        {
            // Logged only when the current policy turns local logging on, and at startup that may
            // still be the default because the stored policy loads in the background.
            WriteGuardrailLog($"INFO CommandBindingSkipped ({commandId.Name}): {ex.Message}", forceLog: false);
        }
    }

    private void OnImportCadCommandExecuted(object? sender, ExecutedEventArgs e)
    {
        // If the sender is not a UIApplication, uiApp is null: RepostCommand then does nothing and
        // the document name falls back to Unknown.
        var uiApp = sender as UIApplication;

        // RepostCommand sets this flag; its posted run goes to the built-in command while the
        // binding is removed, so the flag only passes a run that still reaches this handler before
        // the next idle tick clears it, and it is consumed so only one pass is granted.
        if (_allowNextImportCadCommand)
        {
            _allowNextImportCadCommand = false;
            return;
        }

        // Import CAD is gated by the duplicate-import action rather than a separate setting; when
        // guardrails are off or that action is Allow, the command is reposted without a prompt.
        if (!IsGuardrailsActive(out var policy) || policy.OnDuplicateCadImport == GuardrailAction.Allow)
        {
            RepostCommand(uiApp, e.CommandId, isImport: true);
            return;
        }

        var docName = uiApp?.ActiveUIDocument?.Document?.Title ?? "Unknown";

        // Block ends here: the attempt is logged and explained and the command is not reposted.
        if (policy.OnDuplicateCadImport == GuardrailAction.Block)
        {
            WriteGuardrailLog($"BLOCK Command=ImportCAD Document='{docName}' Policy='{policy.PolicyId}'", forceLog: false);
            TaskDialog.Show("RevitOps Guardrail — Import CAD Blocked",
                $"Direct CAD Import is currently blocked by your firm's RevitOps Guardrails policy.\n\nPlease use 'Link CAD' instead to keep the Revit model clean and prevent duplicate geometry bloat.");
        }
        else
        {
            WriteGuardrailLog($"WARN Command=ImportCAD Document='{docName}' Policy='{policy.PolicyId}'", forceLog: false);
            var dialog = new TaskDialog("RevitOps Guardrail — Import CAD Advisory")
            {
                MainInstruction = "Prefer 'Link CAD' over 'Import CAD'",
                MainContent = "Importing CAD embeds DWG linework directly into the Revit project and can introduce duplicate imports or line styles.\n\nDo you still want to continue with Import CAD?",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No
            };

            // Only an explicit Yes reposts; No or closing the dialog drops the command.
            if (dialog.Show() == TaskDialogResult.Yes)
            {
                RepostCommand(uiApp, e.CommandId, isImport: true);
            }
        }
    }

    private void OnCadExplodeCommandExecuted(object? sender, ExecutedEventArgs e)
    {
        var uiApp = sender as UIApplication;

        if (_allowNextExplodeCommand)
        {
            _allowNextExplodeCommand = false;
            return;
        }

        // Same flow as the import handler, but driven by the Full Explode action.
        if (!IsGuardrailsActive(out var policy) || policy.OnCadFullExplode == GuardrailAction.Allow)
        {
            RepostCommand(uiApp, e.CommandId, isImport: false);
            return;
        }

        var docName = uiApp?.ActiveUIDocument?.Document?.Title ?? "Unknown";

        if (policy.OnCadFullExplode == GuardrailAction.Block)
        {
            // The log uses the bound command's name so the two explode bindings can be told apart,
            // with CadExplode as the fallback.
            WriteGuardrailLog($"BLOCK Command={e.CommandId?.Name ?? "CadExplode"} Document='{docName}' Policy='{policy.PolicyId}'", forceLog: false);
            TaskDialog.Show("RevitOps Guardrail — CAD Full Explode Blocked",
                "Full Explode of CAD files is blocked by your firm's RevitOps Guardrails policy.\n\nExploding CAD directly in a project model creates hundreds of orphan line styles, filled regions, and text types.");
        }
        else
        {
            WriteGuardrailLog($"WARN Command={e.CommandId?.Name ?? "CadExplode"} Document='{docName}' Policy='{policy.PolicyId}'", forceLog: false);
            var dialog = new TaskDialog("RevitOps Guardrail — CAD Full Explode Warning")
            {
                MainInstruction = "CAD Full Explode can severely degrade model health",
                MainContent = "Full Explode converts DWG geometry into hundreds or thousands of native detail lines, text notes, and line patterns.\n\nProceed anyway?",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No
            };

            if (dialog.Show() == TaskDialogResult.Yes)
            {
                RepostCommand(uiApp, e.CommandId, isImport: false);
            }
        }
    }

    private void RepostCommand(UIApplication? uiApp, RevitCommandId? commandId, bool isImport)
    {
        // When the application or command is missing or Revit refuses the post, no pass flag is
        // set, so no stale pass is left for a later run.
        if (uiApp is null || commandId is null || !uiApp.CanPostCommand(commandId))
            return;

        if (isImport)
            _allowNextImportCadCommand = true;
        else
            _allowNextExplodeCommand = true;

        // While bound, the posted run would come back to the binding instead of the built-in
        // command, so the binding is removed for that run and made again at the next idle tick,
        // which also drops a pass flag that the built-in run left unused.
        EventHandler<ExecutedEventArgs> handler = isImport ? OnImportCadCommandExecuted : OnCadExplodeCommandExecuted;
        uiApp.RemoveAddInCommandBinding(commandId);
        _commandBindings.RemoveAll(b => b.Binding.RevitCommandId.Name == commandId.Name);
        EventHandler<IdlingEventArgs>? rebind = null;
        rebind = (_, _) =>
        {
            uiApp.Idling -= rebind;
            _allowNextImportCadCommand = _allowNextExplodeCommand = false;
            if (_registeredApp is not null)
                TryBindCommand(_registeredApp, commandId, handler);
        };
        uiApp.Idling += rebind;

        // PostCommand queues the command to run after control returns to Revit.
        uiApp.PostCommand(commandId);
    }

    private void WriteGuardrailLog(string entry, bool forceLog)
    {
        // Calls with forceLog true bypass the policy's LogViolationsLocally setting; all others
        // honour it.
        if (!forceLog && !CurrentPolicy.LogViolationsLocally)
            return;

        try
        {
            // Entries go to RevitOps\Logs under the user's local application data; the folder is
            // created on each write if missing.
            var localFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RevitOps", "Logs");
            Directory.CreateDirectory(localFolder);
            var logFile = Path.Combine(localFolder, "guardrails.log");
            // One line per entry, prefixed with a UTC round-trip timestamp; IO errors are
            // swallowed so logging cannot break the calling handler.
            File.AppendAllText(logFile, $"[{DateTimeOffset.UtcNow:O}] {entry}{Environment.NewLine}");
        }
        catch { /* no-op */ }
    }

    /// <summary>
    /// DMU engine tracking CAD imports and explode bursts.
    /// </summary>
    internal sealed class CadExplodeAndImportUpdater : IUpdater, IDisposable
    {
        private readonly UpdaterId _updaterId;
        /// <summary>
        /// Called on every Execute, so policy changes take effect on the next change without
        /// re-registering the updater.
        /// </summary>
        private readonly Func<GuardrailPolicy?> _activePolicyProvider;
        private readonly Action<string, bool> _logAction;

        public CadExplodeAndImportUpdater(AddInId addInId, Func<GuardrailPolicy?> activePolicyProvider, Action<string, bool> logAction)
        {
            _updaterId = new UpdaterId(addInId, UpdaterGuid);
            _activePolicyProvider = activePolicyProvider;
            _logAction = logAction;
        }

        public void Dispose()
        {
            _updaterId.Dispose();
        }

        public void Execute(UpdaterData data)
        {
            // Null means guardrails are disabled or unlicensed; Enabled is checked again here as
            // well.
            var policy = _activePolicyProvider();
            if (policy is null || !policy.Enabled)
                return;

            var doc = data.GetDocument();
            // Family documents are skipped; only project documents are checked.
            if (doc is null || doc.IsFamilyDocument)
                return;

            var addedIds = data.GetAddedElementIds();
            var deletedIds = data.GetDeletedElementIds();

            // 1. Duplicate CAD Import Detection
            if (policy.OnDuplicateCadImport != GuardrailAction.Allow && addedIds.Count > 0)
            {
                // Runs whenever anything was added; the narrowing to non-linked imports happens
                // inside.
                CheckDuplicateCadImports(doc, addedIds, policy);
            }

            // 2. CAD Full Explode Burst Detection (Deleted Import + Large Spawn of Primitives)
            if (policy.OnCadFullExplode != GuardrailAction.Allow && deletedIds.Count > 0 && addedIds.Count >= policy.ExplodeBurstElementThreshold)
            {
                // The guard above needs at least one deletion and at least threshold added ids
                // before real primitives are counted: with threshold 250, 300 added ids plus one
                // deletion pass, while 300 added with nothing deleted do not.
                CheckExplodeBurst(doc, addedIds, deletedIds, policy);
            }
        }

        public UpdaterId GetUpdaterId() => _updaterId;

        public ChangePriority GetChangePriority() => ChangePriority.Views;

        public string GetUpdaterName() => "RevitOps CAD Guardrails Lite Updater";

        public string GetAdditionalInformation() => "Monitors duplicate CAD imports and CAD Full Explode element bursts per firm guardrail policy.";

        private void CheckDuplicateCadImports(Document doc, ICollection<ElementId> addedIds, GuardrailPolicy policy)
        {
            // Collect newly added CAD Import Instances (not linked)
            var newImports = new List<ImportInstance>();
            // Numeric ids of the new imports, so the scan below leaves them out and compares new
            // imports only against ones that already existed.
            var newImportIds = new HashSet<long>();

            foreach (var id in addedIds)
            {
                // Linked CAD is ignored; only embedded imports can be reported as duplicates.
                if (doc.GetElement(id) is ImportInstance imp && !imp.IsLinked)
                {
                    newImports.Add(imp);
                    newImportIds.Add(id.Value);
                }
            }

            if (newImports.Count == 0)
                return;

            // Collect pre-existing CAD Import Instance names
            var existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every ImportInstance is scanned, linked ones included, so a new import whose name
            // matches a linked file's counts as a duplicate; matching ignores case, so Site.dwg
            // and SITE.DWG collide.
            var collector = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance));
            foreach (var imp in collector.Cast<ImportInstance>())
            {
                if (newImportIds.Contains(imp.Id.Value))
                    continue;

                var name = ResolveImportName(doc, imp);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    existingNames.Add(name);
                }
            }

            // Check if any new import shares a name with existing
            var failingIds = new List<ElementId>();
            var duplicateNames = new List<string>();

            foreach (var imp in newImports)
            {
                var name = ResolveImportName(doc, imp);
                // Blank names never match, and two new imports with the same name are not compared
                // with each other; only a match against a pre-existing name fails.
                if (!string.IsNullOrWhiteSpace(name) && existingNames.Contains(name))
                {
                    failingIds.Add(imp.Id);
                    duplicateNames.Add(name);
                }
            }

            if (failingIds.Count > 0)
            {
                var actionStr = policy.OnDuplicateCadImport == GuardrailAction.Block ? "BLOCK" : "WARN";
                // The count is of failing instances while the name list is de-duplicated: two new
                // copies of an existing A.dwg log Names='A.dwg' with Count=2.
                _logAction($"{actionStr} Updater=DuplicateCadImport Document='{doc.Title}' Names='{string.Join(", ", duplicateNames.Distinct())}' Count={failingIds.Count}", false);

                var failureId = policy.OnDuplicateCadImport == GuardrailAction.Block ? DuplicateCadBlockFailureId : DuplicateCadWarnFailureId;
                var message = new FailureMessage(failureId);
                message.SetFailingElements(failingIds);
                // Posting hands the outcome to Revit's failure processing, which shows the failing
                // elements with the message registered for this id.
                doc.PostFailure(message);
            }
        }

        private void CheckExplodeBurst(Document doc, ICollection<ElementId> addedIds, ICollection<ElementId> deletedIds, GuardrailPolicy policy)
        {
            // Filter added elements for actual CAD primitives
            int primitivesCount = 0;
            // Holds at most 32 ids to highlight; the full count still decides whether anything is
            // posted.
            var sampleIds = new List<ElementId>(32);

            foreach (var id in addedIds)
            {
                var el = doc.GetElement(id);
                // Only these four classes count as primitives; any other added element is ignored.
                if (el is DetailCurve || el is TextNote || el is FilledRegion || el is ModelCurve)
                {
                    primitivesCount++;
                    if (sampleIds.Count < 32)
                        sampleIds.Add(id);
                }
            }

            // Rechecked on real primitives: with threshold 250, 400 added ids of which only 200
            // are curves, text or regions fall short and post nothing.
            if (primitivesCount < policy.ExplodeBurstElementThreshold)
                return;

            var actionStr = policy.OnCadFullExplode == GuardrailAction.Block ? "BLOCK" : "WARN";
            _logAction($"{actionStr} Updater=CadFullExplodeBurst Document='{doc.Title}' DeletedCount={deletedIds.Count} AddedPrimitives={primitivesCount} Threshold={policy.ExplodeBurstElementThreshold}", false);

            var failureId = policy.OnCadFullExplode == GuardrailAction.Block ? CadExplodeBlockFailureId : CadExplodeWarnFailureId;
            var message = new FailureMessage(failureId);
            if (sampleIds.Count > 0)
            {
                message.SetFailingElements(sampleIds);
            }

            doc.PostFailure(message);
        }

        private static string ResolveImportName(Document doc, ImportInstance imp)
        {
            // Names are tried in order: the import's category name, then its type's name, then the
            // element's own name, or empty when that is null, which the callers never treat as a
            // match.
            var workspaceCategory = imp.Category;
            if (workspaceCategory is not null && !string.IsNullOrWhiteSpace(workspaceCategory.Name))
            {
                return workspaceCategory.Name;
            }

            var typeElement = doc.GetElement(imp.GetTypeId());
            if (typeElement is not null && !string.IsNullOrWhiteSpace(typeElement.Name))
            {
                return typeElement.Name;
            }

            return imp.Name ?? string.Empty;
        }
    }
}

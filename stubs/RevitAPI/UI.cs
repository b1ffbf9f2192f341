/*
 * Stand-in for the Revit API's Autodesk.Revit.UI namespace (not Revit): the controlled and the
 * running application, documents and selection, ribbon tabs, panels and buttons, task dialogs,
 * command bindings and UI events. A task dialog has no screen here: Show returns the answer the
 * session set in TaskDialog.NextResult (default: the dialog's default button) and logs the text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public sealed class ElementSet : List<Element> { }

    public sealed class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
        public View? View => Application.ActiveUIDocument?.Document.ActiveView;
    }

    public sealed class UIControlledApplication
    {
        private readonly List<string> _tabs = new List<string>();
        public UIControlledApplication(UIApplication application, AddInId addInId)
        {
            Application = application;
            ActiveAddInId = addInId;
            ControlledApplication = new Autodesk.Revit.ApplicationServices.ControlledApplication(application.Application);
        }
        /// <summary>Stand-in only: the running session behind this controlled application.</summary>
        public UIApplication Application { get; }
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }
        public AddInId ActiveAddInId { get; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
        public event EventHandler<IdlingEventArgs>? Idling { add => Application.Idling += value; remove => Application.Idling -= value; }
        public event EventHandler<DialogBoxShowingEventArgs>? DialogBoxShowing { add => Application.DialogBoxShowing += value; remove => Application.DialogBoxShowing -= value; }

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("Tab already exists: " + tabName);
            _tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("No such tab: " + tabName);
            var panel = new RibbonPanel(tabName, panelName);
            Panels.Add(panel);
            return panel;
        }

        public AddInCommandBinding CreateAddInCommandBinding(RevitCommandId id) => Application.CreateAddInCommandBinding(id);
        public void RemoveAddInCommandBinding(RevitCommandId id) => Application.RemoveAddInCommandBinding(id);
    }

    public sealed class UIApplication
    {
        private readonly Dictionary<string, AddInCommandBinding> _bindings = new Dictionary<string, AddInCommandBinding>();
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument? ActiveUIDocument { get; set; }
        /// <summary>
        /// Revit gives the handle of its main window here, but this stub always returns
        /// IntPtr.Zero, so a dialog or window parented to it has no owner.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public event EventHandler<IdlingEventArgs>? Idling;
        public event EventHandler<DialogBoxShowingEventArgs>? DialogBoxShowing;
        /// <summary>Stand-in only: commands posted to run after the current one, as Revit queues them.</summary>
        public Queue<RevitCommandId> PostedCommands { get; } = new Queue<RevitCommandId>();

        public UIDocument OpenAndActivateDocument(string path)
        {
            var doc = Application.Documents.FirstOrDefault(d => string.Equals(d.PathName, path, StringComparison.OrdinalIgnoreCase))
                      ?? Application.OpenDocumentFile(path);
            return ActiveUIDocument = new UIDocument(doc);
        }

        internal AddInCommandBinding CreateAddInCommandBinding(RevitCommandId id)
        {
            if (_bindings.ContainsKey(id.Name)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Command already bound: " + id.Name);
            return _bindings[id.Name] = new AddInCommandBinding(id);
        }

        public void RemoveAddInCommandBinding(RevitCommandId id) => _bindings.Remove(id.Name);

        /// <summary>
        /// Revit answers false when the command cannot be posted at that moment, but this stub
        /// answers true for every id, and PostCommand queues it without any check.
        /// </summary>
        public bool CanPostCommand(RevitCommandId id) => true;
        public void PostCommand(RevitCommandId id) => PostedCommands.Enqueue(id);

        /// <summary>
        /// Stand-in only: runs a built-in command, or the add-in's binding that replaces it, then the
        /// commands posted meanwhile, as Revit runs them once control returns to it. True when the
        /// last of them ran as built in.
        /// </summary>
        public bool RunBuiltInCommand(RevitCommandId id)
        {
            var ran = true;
            if (_bindings.TryGetValue(id.Name, out var binding) && binding.HasHandler)
            {
                binding.RaiseExecuted(this, new ExecutedEventArgs(id, ActiveUIDocument?.Document));
                ran = false;
            }
            return PostedCommands.Count > 0 ? RunBuiltInCommand(PostedCommands.Dequeue()) : ran;
        }

        /// <summary>Stand-in only: one idle tick, as Revit raises between user actions.</summary>
        public void RaiseIdling() => Idling?.Invoke(this, new IdlingEventArgs());

        /// <summary>Stand-in only: a dialog box about to show; returns the result a handler chose, or -1.</summary>
        public int RaiseDialogBoxShowing(DialogBoxShowingEventArgs args)
        {
            DialogBoxShowing?.Invoke(this, args);
            return args.OverriddenResult;
        }
    }

    public sealed class UIDocument
    {
        private readonly List<UIView> _openViews = new List<UIView>();
        public UIDocument(Document document) { Document = document; Selection = new Autodesk.Revit.UI.Selection.Selection(); }
        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }
        public View? ActiveView
        {
            get => Document.ActiveView;
            set
            {
                Document.ActiveView = value;
                if (value is not null && _openViews.All(v => v.ViewId != value.Id)) _openViews.Add(new UIView(value.Id));
            }
        }
        public IList<UIView> GetOpenUIViews() => _openViews.ToList();
        public void ShowElements(ICollection<ElementId> ids) => Selection.SetElementIds(ids);
        /// <summary>
        /// Revit redraws the active view here, but this stub's body is empty, so nothing visible
        /// changes.
        /// </summary>
        public void RefreshActiveView() { }
    }

    public sealed class UIView
    {
        internal UIView(ElementId viewId) { ViewId = viewId; }
        public ElementId ViewId { get; }
        public XYZ? ZoomMin { get; private set; }
        public XYZ? ZoomMax { get; private set; }
        /// <summary>
        /// Revit zooms the view's window to the rectangle, but this stub only stores the corners
        /// for later reading, and ZoomToFit clears them back to null.
        /// </summary>
        public void ZoomAndCenterRectangle(XYZ min, XYZ max) { ZoomMin = min; ZoomMax = max; }
        public void ZoomToFit() { ZoomMin = ZoomMax = null; }
    }

    public sealed class RibbonPanel
    {
        internal RibbonPanel(string tab, string name) { Tab = tab; Name = name; }
        public string Tab { get; }
        public string Name { get; }
        public List<PushButtonData> Items { get; } = new List<PushButtonData>();
        public RibbonItem AddItem(PushButtonData data) { Items.Add(data); return new RibbonItem(data.Name); }
    }

    public class RibbonItem
    {
        internal RibbonItem(string name) { Name = name; }
        public string Name { get; }
        public bool Enabled { get; set; } = true;
    }

    public sealed class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name; Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string Name { get; }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string? ToolTip { get; set; }
        /// <summary>An image source in Revit; held as object so this stand-in needs no WPF.</summary>
        public object? LargeImage { get; set; }
        public object? Image { get; set; }
    }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogIcon { TaskDialogIconNone, TaskDialogIconWarning, TaskDialogIconError, TaskDialogIconInformation, TaskDialogIconShield }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }

    public sealed class TaskDialog
    {
        /// <summary>Stand-in only: every dialog shown, as title and text.</summary>
        public static List<string> Shown { get; } = new List<string>();
        /// <summary>Stand-in only: the answer the next dialog gets; null takes its default button.</summary>
        public static TaskDialogResult? NextResult { get; set; }

        public TaskDialog(string title) { Title = title; }
        public string Title { get; }
        public string? MainInstruction { get; set; }
        public string? MainContent { get; set; }
        public string? FooterText { get; set; }
        public string? ExpandedContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }
        public TaskDialogIcon MainIcon { get; set; }
        public bool AllowCancellation { get; set; }
        /// <summary>
        /// Revit adds a command link button to the dialog, but this stub ignores both arguments, so
        /// Show can return a CommandLink result only when NextResult is set to one.
        /// </summary>
        public void AddCommandLink(TaskDialogCommandLinkId id, string text) { }

        public TaskDialogResult Show()
        {
            Shown.Add($"{Title}: {MainInstruction} {MainContent}".Trim());
            var result = NextResult ?? (DefaultButton == TaskDialogResult.None ? TaskDialogResult.Close : DefaultButton);
            NextResult = null;
            return result;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction, DefaultButton = TaskDialogResult.Close }.Show();
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) => new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
    }

    /// <summary>
    /// Revit's PostableCommand has a great many members, but this stub has only these two.
    /// </summary>
    public enum PostableCommand { ImportCAD, LinkCAD }

    public sealed class RevitCommandId
    {
        private RevitCommandId(string name, bool canHaveBinding) { Name = name; CanHaveBinding = canHaveBinding; }
        public string Name { get; }
        public bool CanHaveBinding { get; }
        public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new RevitCommandId("ID_" + command.ToString().ToUpperInvariant(), true);
        /// <summary>
        /// Revit resolves any of its command ids by name, but this stub knows only these two names
        /// and gives null for every other, for example "ID_EXPORT".
        /// </summary>
        public static RevitCommandId? LookupCommandId(string name) => name == "ID_OBJECTS_IMPORT_EXPLODE_FULL" || name == "ID_IMPORTCAD" ? new RevitCommandId(name, true) : null;
    }

    public sealed class AddInCommandBinding
    {
        internal AddInCommandBinding(RevitCommandId id) { RevitCommandId = id; }
        public RevitCommandId RevitCommandId { get; }
        public event EventHandler<ExecutedEventArgs>? Executed;
        internal bool HasHandler => Executed is not null;
        internal void RaiseExecuted(UIApplication sender, ExecutedEventArgs args) => Executed?.Invoke(sender, args);
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public sealed class Selection
    {
        private readonly List<ElementId> _ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> ids) { _ids.Clear(); _ids.AddRange(ids); }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public sealed class IdlingEventArgs : EventArgs
    {
        /// <summary>
        /// Revit keeps raising Idling without waiting for user input once this is called, but this
        /// stub's body is empty and Idling fires only when RaiseIdling is called.
        /// </summary>
        public void SetRaiseWithoutDelay() { }
    }

    public sealed class ExecutedEventArgs : EventArgs
    {
        internal ExecutedEventArgs(RevitCommandId id, Document? document) { CommandId = id; ActiveDocument = document; }
        public RevitCommandId CommandId { get; }
        public Document? ActiveDocument { get; }
    }

    public class DialogBoxShowingEventArgs : EventArgs
    {
        public DialogBoxShowingEventArgs(string dialogId) { DialogId = dialogId; }
        public string DialogId { get; }
        internal int OverriddenResult { get; private set; } = -1;
        public bool OverrideResult(int result) { OverriddenResult = result; return true; }
    }

    public sealed class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        public TaskDialogShowingEventArgs(string dialogId, string message) : base(dialogId) { Message = message; }
        public string Message { get; }
    }

    public sealed class MessageBoxShowingEventArgs : DialogBoxShowingEventArgs
    {
        public MessageBoxShowingEventArgs(string dialogId, string message) : base(dialogId) { Message = message; }
        public string Message { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception { public ApplicationException(string message) : base(message) { } }
    public class ArgumentException : ApplicationException { public ArgumentException(string message) : base(message) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException(string message) : base(message) { } }
    public sealed class ModificationOutsideTransactionException : InvalidOperationException { public ModificationOutsideTransactionException(string message) : base(message) { } }
    public sealed class FileNotFoundException : ApplicationException { public FileNotFoundException(string message) : base(message) { } }
}

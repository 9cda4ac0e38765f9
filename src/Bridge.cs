/*
 * Lets web-page surfaces drive Revit. Handle puts (sink, command) pairs on a concurrent queue and
 * raises one external event, and Revit later calls Execute on its own thread. Execute first drains
 * commands deferred through Later, then the main queue. For each item, RunFor sets _current so
 * Send answers the surface that asked. Run reads the command in one of three forms: an action and
 * payload split by a newline, a word and argument split by a space, or a bare word. It passes each
 * one to a helper and sends the JSON string it returns. View-activation and theme events also push
 * messages, and Dispose undoes the subscriptions made in the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit
{
    // The page's link back into Revit. Commands are queued and run through an
    // external event on Revit's own thread. Several surfaces attach sinks by id.
    internal sealed class Bridge : IExternalEventHandler, IDisposable
    {
        /// <summary>
        /// Kept so Dispose can unsubscribe the ViewActivated and ThemeChanged handlers that the
        /// constructor attached to this same application object.
        /// </summary>
        private readonly UIControlledApplication _app;

        /// <summary>
        /// Created with this instance as its handler, so every Raise asks Revit to call Execute.
        /// One Execute drains everything queued so far, so several raises before it runs lose
        /// nothing; a later Execute simply finds the queues empty.
        /// </summary>
        private readonly ExternalEvent _event;

        /// <summary>
        /// Default sink id. Handle(command) uses it, Later falls back to it, and hello repeats a
        /// pending check only to this sink.
        /// </summary>
        public const string PanelSink = "panel";

        /// <summary>
        /// Key of the item now being run, set by RunFor and reset to null in its finally. Send
        /// routes by it, so anything sent with no command in flight is broadcast to all sinks.
        /// </summary>
        private string _current;

        /// <summary>
        /// FIFO of (sink id, command text) pairs. The concurrent queue lets Handle add items while
        /// Execute removes them, without a lock.
        /// </summary>
        private readonly ConcurrentQueue<KeyValuePair<string, string>> _queue = new();

        // Commands handed in by the issue commands; they run first on the next Execute.
        private readonly ConcurrentQueue<KeyValuePair<string, string>> _later = new();

        /// <summary>
        /// Produces the "practice" report, which is also resent after a sync that reports success.
        /// </summary>
        private readonly PracticeStatus _practice;

        /// <summary>
        /// Gets Send as a callback, so it can post messages itself; its report answers
        /// "sync-events".
        /// </summary>
        private readonly SyncLog _syncLog;

        /// <summary>
        /// Also gets Send. "guard-set" configures it, "guard-get" and "family-loads" read it, and
        /// Dispose disposes it.
        /// </summary>
        private readonly FamilyWatch _familyWatch;

        /// <summary>
        /// Gets both Send and Handle, so it can reply directly and can also put further commands on
        /// the queue for the panel sink.
        /// </summary>
        private readonly BrowserOrganizer _organizer;

        /// <summary>
        /// Gets Later, so commands it hands back run at the start of the next Execute, tagged with
        /// whichever sink is current when it calls.
        /// </summary>
        private readonly IssueCommands _issues;

        /// <summary>
        /// Last theme told to the pages. Hello sets it, and OnThemeChanged compares against it so
        /// an event with no real change sends nothing.
        /// </summary>
        private string _theme;

        // RequestCheck leaves a request here that the panel picks up when it says hello.
        private volatile bool _pendingCheck;

        /// <summary>
        /// Sink id to post callback, compared ordinally. Attach with an id already present replaces
        /// the earlier callback.
        /// </summary>
        private readonly ConcurrentDictionary<string, Action<string>> _sinks = new(StringComparer.Ordinal);

        // Tokens written into the log; only a short plain shape is accepted.
        private static readonly System.Text.RegularExpressions.Regex LogToken = new System.Text.RegularExpressions.Regex(@"^[a-z0-9:._-]{1,64}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// The event is created before any helper gets a callback, and the Revit events are
        /// subscribed last, so handlers only fire once every field is set.
        /// </summary>
        public Bridge(UIControlledApplication app)
        {
            _app = app;
            _event = ExternalEvent.Create(this);
            _practice = new PracticeStatus(app);
            _syncLog = new SyncLog(app, Send);
            _familyWatch = new FamilyWatch(app, Send);
            _organizer = new BrowserOrganizer(Send, Handle);
            _issues = new IssueCommands(Later);
            _app.ViewActivated += OnViewActivated;
            _app.ThemeChanged += OnThemeChanged;
        }

        /// <summary>
        /// Registers or replaces the callback that Send uses for this id.
        /// </summary>
        public void Attach(string sink, Action<string> post) => _sinks[sink] = post;

        /// <summary>
        /// Removing an id that is not attached does nothing.
        /// </summary>
        public void Detach(string sink) => _sinks.TryRemove(sink, out _);

        // The ribbon split button loads the panel and asks it to check. A live
        // page is asked directly; an unloaded one finds the request via _pendingCheck.
        public void RequestCheck()
        {
            // The flag is set before the live page is asked, so if no panel is attached yet, its
            // later hello still sees the request. Only "check-ack" clears it.
            _pendingCheck = true;
            if (_sinks.TryGetValue(PanelSink, out var post))
                post("{\"type\":\"runCheck\"}");
        }

        /// <summary>
        /// Commands from this overload are answered on the panel sink.
        /// </summary>
        public void Handle(string command) => Handle(PanelSink, command);

        public void Handle(string sink, string command)
        {
            // Log requests write only a plain token and never reach Revit's queue.
            if (command == "log" || command.StartsWith("log ", StringComparison.Ordinal))
            {
                // The token is everything after "log ". A bare "log" gives an empty token, which
                // the {1,64} rule rejects, so nothing is written. "logx" does not match the prefix
                // and goes to the queue as an ordinary command.
                var tok = command.Length > 4 ? command.Substring(4) : "";
                if (LogToken.IsMatch(tok)) Log.Info("Page " + tok);
                return;
            }
            // A panel's task answers its panel; other surfaces name theirs.
            _queue.Enqueue(new KeyValuePair<string, string>(sink, command));
            // Raised after the enqueue, so the Execute it triggers finds the item.
            _event.Raise();
        }

        private void Later(string command)
        {
            // Tagged with the sink being served, so the deferred command's output returns to the
            // same surface. With nothing in flight it goes to the panel.
            _later.Enqueue(new KeyValuePair<string, string>(_current ?? PanelSink, command));
            // Only a refused raise is logged. The item stays queued and runs on the next Execute
            // that any later raise brings about.
            var r = _event.Raise();
            if (r != ExternalEventRequest.Accepted) Log.Info("Bridge: deferred raise " + r);
        }

        public void Execute(UIApplication ui)
        {
            // Deferred commands run before the queue.
            var waiting = new System.Collections.Generic.List<KeyValuePair<string, string>>();
            while (_later.TryDequeue(out var d)) waiting.Add(d);
            foreach (var dd in waiting) RunFor(ui, dd);
            while (_queue.TryDequeue(out var item))
                RunFor(ui, item);
        }

        /// <summary>
        /// Wraps one item so that _current always names its sink during Run.
        /// </summary>
        private void RunFor(UIApplication ui, KeyValuePair<string, string> item)
        {
            // The finally resets _current even if Run throws, so later sends from events are not
            // misrouted to this sink.
            _current = item.Key;
            try { Run(ui, item.Value); }
            finally { _current = null; }
        }

        private void Run(UIApplication ui, string command)
        {
            try
            {
                // Only a newline after the first character starts the action form.
                // "model-scan\n{...}" gives the action "model-scan" and the payload "{...}". A
                // newline at index 0 skips this branch and falls through to the word checks and
                // the switch.
                var sep = command.IndexOf('\n');
                if (sep > 0)
                {
                    var action = command.Substring(0, sep);
                    if (action == "organize")
                    {
                        // The payload is parsed as a setup, and only its browser grouping and sort
                        // reach the organizer. Nothing is sent here; the organizer replies through
                        // its own Send callback.
                        var setup = SetupApplier.Parse(command.Substring(sep + 1));
                        _organizer.Start(ui, setup.BrowserGroups, setup.BrowserSort);
                        return;
                    }
                    // Each action from here on passes the text after the first newline to its
                    // helper and sends the returned string. Several also have a bare-word form in
                    // the switch below that passes an empty payload.
                    if (action == "issue-goto") { Send(_issues.Goto(ui, command.Substring(sep + 1))); return; }
                    if (action == "issue-verify") { Send(IssueVerify.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "model-scan") { Send(ModelScan.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "family-export") { Send(FamilyHarvest.Export(ui, command.Substring(sep + 1))); return; }
                    if (action == "system-type-create") { Send(SystemTypeCreate.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "family-load") { Send(FamilyLoad.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "duplicate-walls") { Send(DuplicateWalls.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "table-view") { Send(TableView.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "family-params") { Send(FamilyParams.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "range-apply") { Send(ViewRange.Apply(ui, command.Substring(sep + 1))); return; }
                    if (action == "style-dims") { Send(StyleStandard.CopyDims(ui, command.Substring(sep + 1))); return; }
                    if (action == "vt-apply") { Send(ViewTemplateStandard.Apply(ui, command.Substring(sep + 1))); return; }
                    if (action == "filter-apply") { Send(ViewFilterStandard.Apply(ui, command.Substring(sep + 1))); return; }
                    if (action == "style-apply") { Send(StyleStandard.Apply(ui, command.Substring(sep + 1))); return; }
                    if (action == "room-sheet") { Send(RoomSheet.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "sheet-duplicate") { Send(SheetDuplicate.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "assign-apply") { Send(TemplateAssign.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "hide-apply") { Send(HideInViews.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "viewport-align") { Send(ViewportAlign.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "dwg-read") { Send(DwgStandard.Read(ui, command.Substring(sep + 1))); return; }
                    if (action == "dwg-apply") { Send(DwgStandard.Apply(ui, command.Substring(sep + 1))); return; }
                    if (action == "template-copy") { Send(TemplateTransfer.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "coord-views") { Send(CoordViews.Run(ui, command.Substring(sep + 1))); return; }
                    // The ribbon actions do not get the UIApplication; they work from the payload
                    // alone.
                    if (action == "ribbon-firm") { Send(ToolRibbon.SetFirm(command.Substring(sep + 1))); return; }
                    if (action == "ribbon-set") { Send(ToolRibbon.Set(command.Substring(sep + 1))); return; }
                    if (action == "room-views") { Send(RoomViews.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "room-finish") { Send(RoomFinish.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "quick-open") { Send(QuickSearch.Open(ui, command.Substring(sep + 1))); return; }
                    if (action == "nwc-batch") { Send(NwcExport.Batch(ui, command.Substring(sep + 1))); return; }
                    if (action == "pick-files") { Send(FilePicker.Pick(ui, command.Substring(sep + 1))); return; }
                    if (action == "schedule-read") { Send(ScheduleExport.Read(ui, command.Substring(sep + 1))); return; }
                    if (action == "mark-scan") { Send(Renumber.MarkScan(ui, command.Substring(sep + 1))); return; }
                    if (action == "pick-order") { Send(Renumber.PickOrder(ui, command.Substring(sep + 1))); return; }
                    // Configures the family watch from the payload; "guard-get" reads back its
                    // state under the name "guardSet".
                    if (action == "guard-set") { Send(_familyWatch.Configure(command.Substring(sep + 1))); return; }
                    if (action == "pin-datums") { Send(PinDatums.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "number") { Send(Renumber.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "cleanup") { Send(ModelCleanup.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "param-write") { Send(ParamWrite.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "sheet-export") { Send(SheetExport.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "sheet-place") { Send(SheetPlace.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "nwc-export") { Send(NwcExport.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "sheet-folder") { Send(SheetExport.OpenFolder(command.Substring(sep + 1))); return; }
                    if (action == "workset-move") { Send(WorksetMove.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "model-rename") { Send(ModelRename.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "view-color") { Send(ViewColor.Run(ui, command.Substring(sep + 1))); return; }
                    if (action == "model-select") { Send(ModelSelect.Run(ui, command.Substring(sep + 1))); return; }

                    // Actions matched above run without this check. Only the remaining ones
                    // require an open project, and a family document gets the same error as no
                    // document.
                    var doc = ui.ActiveUIDocument?.Document;
                    if (doc == null || doc.IsFamilyDocument)
                    {
                        Send("{\"type\":\"error\",\"message\":" + Str("Açık bir proje modeli yok. / No project model is open.") + "}");
                        return;
                    }
                    // The payload is parsed as a setup, which previews or applies to the active
                    // document. Any other action name is returned as an unknown-command error
                    // naming the action.
                    var standard = SetupApplier.Parse(command.Substring(sep + 1));
                    if (action == "preview") Send(standard.Preview(doc));
                    else if (action == "apply") Send(standard.Apply(doc));
                    else Send("{\"type\":\"error\",\"message\":" + Str("Bilinmeyen komut: " + action) + "}");
                    return;
                }

                // Reached only by commands with no usable newline. The argument is the rest of the
                // text after the single space.
                if (command.StartsWith("pick-folder ", StringComparison.Ordinal))
                {
                    Send(FolderPicker.Pick(ui, command.Substring("pick-folder ".Length)));
                    return;
                }

                if (command.StartsWith("tool-window ", StringComparison.Ordinal))
                {
                    // Passes this bridge to the tool window along with the argument text.
                    Send(ToolWindow.Show(ui, this, command.Substring("tool-window ".Length)));
                    return;
                }

                switch (command)
                {
                    case "hello":
                        {
                            // The theme is refreshed on every hello, so the next ThemeChanged
                            // compares against what this page was just told.
                            _theme = HostTheme.Current();
                            var doc = ui.ActiveUIDocument?.Document;
                            Send("{\"type\":\"host\",\"revit\":" + Str(ui.Application.VersionName)
                                + ",\"addin\":" + Str(App.AddinVersion)
                                + ",\"document\":" + Str(doc?.Title) + ",\"family\":" + Family(doc)
                                + ",\"theme\":" + Str(_theme) + "}");
                            // The check is repeated only when the hello comes from the panel sink.
                            // The flag is not cleared here, so every panel hello repeats it until
                            // "check-ack" arrives.
                            if (_pendingCheck && _current == PanelSink) Send("{\"type\":\"runCheck\"}");
                            break;
                        }

                    case "quick-index":
                        Send(QuickSearch.Index(ui));
                        break;

                    case "check-ack":
                        // Ends the request set by RequestCheck; later hellos no longer trigger a
                        // check.
                        _pendingCheck = false;
                        break;

                    case "selection":
                        {
                            // Without an active document the count is 0 rather than an error.
                            var n = ui.ActiveUIDocument?.Selection.GetElementIds().Count ?? 0;
                            Send("{\"type\":\"selection\",\"count\":" + n + "}");
                            break;
                        }

                    case "practice":
                        Send(_practice.Report(ui));
                        break;

                    case "sync":
                        {
                            bool synced;
                            // The helper reports whether it synced. Only on success is a second
                            // message, a fresh practice report, sent after the sync result.
                            Send(SyncCommand.Run(ui, out synced));
                            if (synced) Send(_practice.Report(ui));
                            break;
                        }

                    case "organize-check":
                        // Sends nothing here; the organizer replies through its own callback.
                        _organizer.Check(ui);
                        break;

                    case "categories":
                        {
                            var doc = ui.ActiveUIDocument?.Document;
                            // Same project-only guard as the setup actions, ending the case with
                            // an error message.
                            if (doc == null || doc.IsFamilyDocument)
                            {
                                Send("{\"type\":\"error\",\"message\":" + Str("Açık bir proje modeli yok. / No project model is open.") + "}");
                                break;
                            }
                            Send(SetupApplier.Categories(doc));
                            break;
                        }

                    case "issue-capture":
                        Send(_issues.Capture(ui));
                        break;

                    case "issue-goto":
                        // Bare-word forms call the same helpers as their newline forms, with an
                        // empty payload.
                        Send(_issues.Goto(ui, ""));
                        break;

                    case "issue-verify":
                        Send(IssueVerify.Run(ui, ""));
                        break;

                    case "model-scan":
                        Send(ModelScan.Run(ui, ""));
                        break;

                    case "model-select":
                        Send(ModelSelect.Run(ui, ""));
                        break;

                    case "view-color":
                        Send(ViewColor.Run(ui, ""));
                        break;

                    case "model-rename":
                        Send(ModelRename.Run(ui, ""));
                        break;

                    case "workset-move":
                        Send(WorksetMove.Run(ui, ""));
                        break;

                    case "sheet-list":
                        Send(SheetExport.List(ui));
                        break;

                    case "sheet-export":
                        Send(SheetExport.Run(ui, ""));
                        break;

                    case "nwc-info":
                        Send(NwcExport.Info(ui));
                        break;

                    case "nwc-export":
                        Send(NwcExport.Run(ui, ""));
                        break;

                    case "nwc-folder":
                        Send(NwcExport.OpenFolder());
                        break;

                    case "sheet-views":
                        Send(SheetPlace.List(ui));
                        break;

                    case "sheet-place":
                        Send(SheetPlace.Run(ui, ""));
                        break;

                    case "param-write":
                        Send(ParamWrite.Run(ui, ""));
                        break;

                    case "duplicate-walls":
                        Send(DuplicateWalls.Run(ui, ""));
                        break;

                    case "cleanup-scan":
                        Send(ModelCleanup.Scan(ui));
                        break;

                    case "cleanup":
                        Send(ModelCleanup.Run(ui, ""));
                        break;

                    case "range-scan":
                        Send(ViewRange.Scan(ui));
                        break;

                    case "range-apply":
                        Send(ViewRange.Apply(ui, ""));
                        break;

                    case "tb-read":
                        Send(TitleBlockStandard.Read(ui));
                        break;

                    case "vt-read":
                        Send(ViewTemplateStandard.Read(ui));
                        break;

                    case "filter-read":
                        Send(ViewFilterStandard.Read(ui));
                        break;

                    case "style-read":
                        Send(StyleStandard.Read(ui));
                        break;

                    case "style-apply":
                        Send(StyleStandard.Apply(ui, ""));
                        break;

                    case "room-sheet-scan":
                        Send(RoomSheet.Scan(ui));
                        break;

                    case "room-sheet":
                        Send(RoomSheet.Run(ui, ""));
                        break;

                    case "sheet-duplicate":
                        Send(SheetDuplicate.Run(ui, ""));
                        break;

                    case "assign-scan":
                        Send(TemplateAssign.Scan(ui));
                        break;

                    case "assign-apply":
                        Send(TemplateAssign.Run(ui, ""));
                        break;

                    case "hide-scan":
                        Send(HideInViews.Scan(ui));
                        break;

                    case "hide-apply":
                        Send(HideInViews.Run(ui, ""));
                        break;

                    case "viewport-scan":
                        Send(ViewportAlign.Scan(ui));
                        break;

                    case "viewport-align":
                        Send(ViewportAlign.Run(ui, ""));
                        break;

                    case "dwg-read":
                        Send(DwgStandard.Read(ui, ""));
                        break;

                    case "dwg-apply":
                        Send(DwgStandard.Apply(ui, ""));
                        break;

                    case "template-scan":
                        Send(TemplateTransfer.Scan(ui));
                        break;

                    case "template-copy":
                        Send(TemplateTransfer.Run(ui, ""));
                        break;

                    case "coord-views-scan":
                        Send(CoordViews.Scan(ui));
                        break;

                    case "coord-views":
                        Send(CoordViews.Run(ui, ""));
                        break;

                    case "ribbon-reset":
                        Send(ToolRibbon.Reset());
                        break;

                    case "ribbon-get":
                        Send(ToolRibbon.Report());
                        break;

                    case "room-views-scan":
                        Send(RoomViews.Scan(ui));
                        break;

                    case "room-views":
                        Send(RoomViews.Run(ui, ""));
                        break;

                    case "room-finish-scan":
                        Send(RoomFinish.Scan(ui));
                        break;

                    case "room-finish":
                        Send(RoomFinish.Run(ui, ""));
                        break;

                    case "family-loads":
                        Send(_familyWatch.Report());
                        break;

                    case "schedule-list":
                        Send(ScheduleExport.List(ui));
                        break;

                    case "guard-get":
                        Send(_familyWatch.State("guardSet"));
                        break;

                    case "pin-status":
                        Send(PinDatums.Status(ui));
                        break;

                    case "pin-datums":
                        Send(PinDatums.Run(ui, ""));
                        break;

                    case "number-scan":
                        Send(Renumber.Scan(ui));
                        break;

                    case "number":
                        Send(Renumber.Run(ui, ""));
                        break;

                    case "sync-events":
                        Send(_syncLog.Report());
                        break;

                    case "family-list":
                        Send(FamilyHarvest.List(ui));
                        break;

                    case "family-export":
                        Send(FamilyHarvest.Export(ui, ""));
                        break;

                    case "family-load":
                        Send(FamilyLoad.Run(ui, ""));
                        break;

                    case "system-type-create":
                        Send(SystemTypeCreate.Run(ui, ""));
                        break;

                    case "model-warnings":
                        Send(WarningScan.Run(ui));
                        break;

                    case "model-health":
                        Send(ModelHealth.Run(ui));
                        break;

                    case "system-types":
                        Send(SystemTypes.Run(ui));
                        break;

                    case "issue-zoom":
                        // Sends nothing here; any reply is left to the issue commands.
                        _issues.Settle(ui);
                        break;

                    default:
                        // The whole command text is echoed in the error, so the page can see what
                        // was not recognised.
                        Send("{\"type\":\"error\",\"message\":" + Str("Bilinmeyen komut: " + command) + "}");
                        break;
                }
            }
            catch (Exception e)
            {
                // Only the action part of a newline command is logged, so payloads stay out of the
                // log. The exception message goes to the sink being served.
                var sep = command.IndexOf('\n');
                Log.Write("Bridge.Execute " + (sep > 0 ? command.Substring(0, sep) : command), e);
                Send("{\"type\":\"error\",\"message\":" + Str(e.Message) + "}");
            }
        }

        /// <summary>
        /// Name that IExternalEventHandler requires for this handler.
        /// </summary>
        public string GetName() => "LanmeTo";

        /// <summary>
        /// Fired by Revit outside any queued command, _current is null and every sink is told. If a
        /// command activates a view while it runs, only that command's sink is told.
        /// </summary>
        private void OnViewActivated(object sender, Autodesk.Revit.UI.Events.ViewActivatedEventArgs e)
            => Send("{\"type\":\"document\",\"document\":" + Str(e.Document?.Title)
                + ",\"family\":" + Family(e.Document) + "}");

        /// <summary>
        /// Returns JSON literal text. A null document counts as not a family.
        /// </summary>
        private static string Family(Autodesk.Revit.DB.Document doc)
            => doc != null && doc.IsFamilyDocument ? "true" : "false";

        private void OnThemeChanged(object sender, Autodesk.Revit.UI.Events.ThemeChangedEventArgs e)
        {
            // A theme event that leaves the theme unchanged sends nothing.
            var next = HostTheme.Current();
            if (next == _theme) return;
            _theme = next;
            Send("{\"type\":\"theme\",\"theme\":" + Str(next) + "}");
        }

        // Answer the surface whose command is being run; with nothing in
        // flight fall back to broadcasting to everything attached.
        private void Send(string json)
        {
            // If the current sink was detached mid-run, the message is broadcast to every attached
            // sink instead.
            if (_current != null && _sinks.TryGetValue(_current, out var post)) { post(json); return; }
            foreach (var sink in _sinks.Values) sink(json);
        }

        /// <summary>
        /// Every string value placed in these hand-built JSON messages goes through this.
        /// </summary>
        private static string Str(string s) => Json.Str(s);

        /// <summary>
        /// Removes the two event handlers attached in the constructor before disposing the helpers
        /// and the external event.
        /// </summary>
        public void Dispose()
        {
            _app.ViewActivated -= OnViewActivated;
            _app.ThemeChanged -= OnThemeChanged;
            _practice.Dispose();
            _syncLog.Dispose();
            _familyWatch.Dispose();
            _event.Dispose();
        }
    }
}

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// Makes (or updates) the sheet browser organization named <see cref="SchemeName"/> by driving
/// Revit's own Browser Organization dialog, opened through its postable command.
///
/// Every step inside the dialog is a plain window message sent from a worker thread, never an API
/// call: the page selection, the name (WM_SETTEXT), the combo boxes (CB_SETCURSEL followed by the
/// parent's WM_COMMAND with CBN_SELCHANGE) and the buttons (the parent's WM_COMMAND with BN_CLICKED).
/// The only mouse input is a posted left click on a row of the organization list.
/// </summary>
internal sealed class BrowserOrganizer
{
    public const string SchemeName = "LanmeTo";

    // The combo boxes of the grouping levels.
    private static readonly int[] IdGroups = [2357, 2360, 2365, 2856, 2859, 2862];
    private const int IdList = 2356;
    private const int IdNew = 2353;
    private const int IdEdit = 2139;      // "Düzenle… / Edit…"
    private const int IdSort = 2407;      // sheet list sort key
    private const int IdAscending = 2408;
    private const int IdDescending = 2409;

    // The tab control of a property sheet.
    private const int IdTabs = 12320;
    private const int IDOK = 1;
    private const int IDCANCEL = 2;
    private const int ItemChars = 1024;

    // ---- win32 plumbing -----------------------------------------------------------------------

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumProc callback, nint lParam);
    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(nint parent, EnumProc callback, nint lParam);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(nint hwnd);
    [DllImport("user32.dll")]
    private static extern bool IsChild(nint parent, nint hwnd);
    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hwnd, uint cmd);
    [DllImport("user32.dll")]
    private static extern nint GetDlgItem(nint dialog, int id);
    [DllImport("user32.dll")]
    private static extern int GetDlgCtrlID(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder name, int max);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessageTimeout(nint hwnd, uint msg, nint wParam, nint lParam,
        uint flags, uint timeout, out nint result);

    private const uint WM_SETTEXT = 0x000C;
    private const uint WM_GETTEXT = 0x000D;
    private const uint WM_COMMAND = 0x0111;
    private const uint WM_LBUTTONDOWN = 0x0201;
    private const int MK_LBUTTON = 0x0001;
    private const uint WM_LBUTTONUP = 0x0202;

    private const uint BM_GETCHECK = 0x00F0;
    private const uint BM_SETCHECK = 0x00F1;
    private const uint CB_GETCOUNT = 0x0146;
    private const uint CB_GETCURSEL = 0x0147;
    private const uint CB_GETLBTEXT = 0x0148;
    private const uint CB_GETLBTEXTLEN = 0x0149;
    private const uint CB_SETCURSEL = 0x014E;
    private const uint LB_SETCURSEL = 0x0186;
    private const uint LB_GETTEXT = 0x0189;
    private const uint LB_GETTEXTLEN = 0x018A;
    private const uint LB_GETCOUNT = 0x018B;
    private const uint LB_GETITEMRECT = 0x0198;
    private const uint PSM_SETCURSEL = 0x0465;
    private const uint PSM_GETCURRENTPAGEHWND = 0x0476;
    private const uint PSM_INDEXTOHWND = 0x0482;
    private const uint TCM_GETITEMCOUNT = 0x1304;
    private const int BN_CLICKED = 0;
    private const int LBN_SELCHANGE = 1;
    private const int CBN_SELCHANGE = 1;
    private const uint GW_HWNDNEXT = 2;
    private const uint GW_CHILD = 5;
    private const uint SMTO_ABORTIFHUNG = 0x0002;

    /// <summary>The host's way out (Send).</summary>
    private readonly Action<string> _send;

    /// <summary>Queues a message back to the host so that the check runs on Revit's thread.</summary>
    private readonly Action<string> _requeue;

    private List<string> _groups = [];
    private string _sort = "";

    /// <summary>0 idle / 1 running. Interlocked-exchanged so two clicks cannot race.</summary>
    private int _running;

    /// <summary>Bumped by every new run and every abort: a drive whose generation moved on exits.</summary>
    private int _gen;
    private volatile string _drive = "";   // written by the drive task, read by Check
    private string _previous = "";         // restore name if ours was not current before
    private List<string> _missing = [];
    private int _pass;                     // 1: set up the organization; 2: make it current
    private volatile bool _created;        // the drive made a NEW organization

    public BrowserOrganizer(Action<string> send, Action<string> requeue)
    {
        _send = send;
        _requeue = requeue;
    }

    public void Start(UIApplication ui, IList<string> groups, string sort)
    {
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        {
            // a generic failure TEXT would answer "failed" to the checker — must be the code
            _send(Fail("running", "Kurulum zaten sürüyor. / Already running.", null));
            // This returns without Done, because Done would clear _running and bump _gen and so
            // end the run that is already in progress.
            return;
        }
        var doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument)
        {
            Done(Fail("noDocument", "Açık bir proje modeli yok. / No project model is open.", null));
            return;
        }

        // Blank entries are dropped, the rest are trimmed, and at most six levels are kept, one
        // per combo box. For example, [" A ", "", "B"] becomes ["A", "B"].
        _groups = [.. groups.Where(g => g.Trim().Length > 0).Select(g => g.Trim()).Take(IdGroups.Length)];
        _sort = sort.Trim();
        _pass = 1;
        _missing = [];
        _created = false;
        _previous = "";
        // This is checked after trimming, so a setup made only of blank names also lands here.
        if (_groups.Count == 0)
        {
            Done(Fail("nothingToSet", "Kurulumda kırılım yok. / The setup defines no grouping.", null));
            return;
        }

        // the current organization already matches the setup: nothing is touched.
        if (SetupApplier.BrowserMatches(doc, _groups, _sort, out var current))
        {
            Done(Ok(current, already: true));
            return;
        }
        // _previous is kept only so that a failure can report the organization that was current
        // before this run.
        _previous = current.Trim();
        Launch(ui, tickOnly: false);
    }

    /// <summary>
    /// Called after the drive finished, through the requeued message on Revit's thread.
    /// Reads the result back through the API.
    /// </summary>
    public void Check(UIApplication ui)
    {
        // A check that arrives after Done has ended the attempt is dropped.
        if (Volatile.Read(ref _running) == 0)
        {
            return;
        }
        var drive = _drive;
        // Launch clears _drive before the worker starts, so an empty value means the current drive
        // has not reported yet.
        if (drive.Length == 0)
        {
            Log.Info("Browser: check before the drive finished, ignored");
            return;
        }
        Log.Info($"Browser: check pass={_pass} drive={drive}");
        if (drive == "missing")
        {
            Done(Fail("missing",
                "Revit'in listesinde bulunamayan ad var. / Some names are not in Revit's list.", _missing));
            return;
        }
        // Every other drive result ("timeout:*", "unexpected:*", "error") goes out under the
        // reason "timeout", with the step as the message.
        if (drive != "ok")
        {
            Done(Fail("timeout", drive, null));
            return;
        }

        var doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument)
        {
            Done(Fail("noDocument", "Açık bir proje modeli yok. / No project model is open.", null));
            return;
        }
        var matches = SetupApplier.BrowserMatches(doc, _groups, _sort, out var name);
        var ours = IsOurs(name);
        if (matches && ours)
        {
            // `new` = this run MADE it (no organization existed before), not one that was there
            // already and merely got edited.
            Done(Ok(name, already: false, created: _created));
            return;
        }
        // The second pass is launched only from pass 1. After the tick pass, a result that is
        // still not ours falls through to notCurrent, so one Start drives the dialog at most
        // twice.
        if (!ours && _pass == 1)
        {
            // first pass: ours was saved but is not the current organization. If its stored grouping
            // differs from the setup, making it current would be wrong, so this fails at once.
            var grouped = SetupApplier.NamedBrowserMatches(doc, SchemeName, _groups, _sort);
            // Only a definite false fails here. Any other result goes on to the tick pass.
            if (grouped is false)
            {
                Done(Fail("wrongGrouping",
                    "LanmeTo yazıldı ama kırılımı kurulumdakiyle aynı değil; geçerli yapılmadı. / " +
                    "LanmeTo was saved but its grouping differs from the setup; it was not made current.",
                    null, Previous()));
                return;
            }
            _pass = 2;
            Launch(ui, tickOnly: true);
            return;
        }
        Done(!ours
            ? Fail("notCurrent",
                "Düzen oluşturuldu ama geçerli yapılamadı: Browser Organization penceresinde " +
                "LanmeTo'in kutusunu işaretleyin. / The organization was created but could not be made current: " +
                "tick LanmeTo in the Browser Organization window.", null)
            : Fail("mismatch",
                "LanmeTo geçerli ama okunan kırılım kurulumdakiyle aynı değil. / LanmeTo is current but the grouping read back differs.", null, Previous()));
    }

    /// <summary>True when the name is this button's organization.</summary>
    private static bool IsOurs(string name) =>
        string.Equals(name.Trim(), SchemeName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The organization that was current before this ran — empty when that was already ours.
    /// </summary>
    private string Previous() => IsOurs(_previous) ? "" : _previous;

    /// <summary>
    /// A run stays current while no later Launch or Done has bumped _gen since that run was
    /// started.
    /// </summary>
    private bool Current(int gen) => Volatile.Read(ref _gen) == gen;

    /// <summary>
    /// Posts the command for the active document and starts the drive on a worker thread.
    /// Fails with "cannotOpen" instead of posting when Revit cannot open the dialog right now.
    /// </summary>
    private void Launch(UIApplication ui, bool tickOnly)
    {
        try
        {
            var command = RevitCommandId.LookupPostableCommandId(PostableCommand.BrowserOrganization);
            if (command is null || !ui.CanPostCommand(command))
            {
                Done(Fail("cannotOpen",
                    "Revit şu an Browser Organization penceresini açamıyor. / Revit cannot open Browser Organization right now.", null));
                return;
            }
            // _drive is cleared before the generation is bumped and the command is posted, so a
            // check that comes in meanwhile sees an empty value and ignores it.
            _drive = "";
            var gen = Interlocked.Increment(ref _gen);
            // The process id limits the window search to this process's own windows.
            var pid = Process.GetCurrentProcess().Id;
            Log.Info($"Browser: launch pass={_pass}{(tickOnly ? " tick" : " set")} gen={gen}");
            // PostCommand only queues the command, and the dialog opens after control returns to
            // Revit. For that reason the drive runs on a worker thread and waits for the window,
            // up to 15 s in WaitMain.
            ui.PostCommand(command);
            _ = Task.Run(() => Run(gen, pid, tickOnly));
        }
        catch (Exception e)
        {
            Log.Write("Browser.Launch", e);
            Done(Fail("failed", e.Message, null));
        }
    }

    /// <summary>Runs OFF Revit's main thread, drives its own window and reports back.</summary>
    private void Run(int gen, int pid, bool tickOnly)
    {
        var touched = new List<nint>();
        string drive;
        try
        {
            drive = tickOnly ? Tick(gen, pid, touched) : Drive(gen, pid, touched);
        }
        catch (Stalled)
        {
            Log.Info("Browser: Revit's window did not answer");
            drive = "timeout:stalled";
        }
        catch (Exception e)
        {
            Log.Write("Browser.Drive", e);
            drive = "error";
        }

        // Logging and the stuck check must not stop the result from being handed back, so their
        // exceptions are only logged.
        try
        {
            // An attempt that lost the race only logs; the current one reports.
            if (!Current(gen))
            {
                Log.Info($"Browser: stale drive gen={gen} → {drive}");
                return;
            }
            Log.Info($"Browser: drive={drive}");
            // If any of the dialogs is still up, report it as stuck.
            if (touched.Count > 0
                    ? touched.Any(h => IsWindow(h) && IsWindowVisible(h))
                    : Dialogs(pid).Any(IsSheet))
            {
                _send("{\"type\":\"organizeStuck\",\"step\":" + Json.Str(drive) + "}");
            }
        }
        catch (Exception e)
        {
            Log.Write("Browser.Run", e);
        }
        // The generation is checked again, because Done may have run during the stuck check.
        // _drive is written before the requeue so that Check reads this run's result.
        if (!Current(gen))
        {
            return;
        }
        _drive = drive;
        _requeue("organize-check");
    }

    // ---- the dialog itself --------------------------------------------------------------------

    /// <summary>
    /// The whole exchange, bounded message by message. Returns "ok", "missing" (a grouping or the
    /// sort key could not be picked), "timeout:step" or "unexpected:step".
    /// </summary>
    private string Drive(int gen, int pid, List<nint> touched)
    {
        // <snippet id="browser-drive-main">
        // --- 1. the main dialog and its first page ---
        var main = WaitMain(pid, touched);
        if (main is null)
        {
            return "timeout:open";
        }
        var (dlg, viewPage) = main.Value;
        // The dialogs up now are known; any other one that comes up later is unexpected.
        var before = new HashSet<nint>(Dialogs(pid));

        var list = Item(viewPage, IdList);
        var existing = FindListItem(list, SchemeName);
        // _created is set before any press, so it reflects only whether the name was already in
        // the list.
        _created = existing < 0;
        if (existing >= 0)
        {
            // it exists already: its Edit button opens it for change, it is never remade.
            if (!Clear(gen, pid, dlg, before, "edit"))
            {
                return "unexpected:edit";
            }
            // LB_SETCURSEL sends no notification, so the page is told of the new selection
            // explicitly before Edit is pressed.
            Call(list, LB_SETCURSEL, existing, IntPtr.Zero);
            Call(viewPage, WM_COMMAND, MakeWParam(IdList, LBN_SELCHANGE), list);
            Thread.Sleep(150);
            Press(viewPage, IdEdit);
        }
        else
        {
            if (!Clear(gen, pid, dlg, before, "new"))
            {
                return "unexpected:new";
            }
            Press(viewPage, IdNew);
            // nint -1 is a marker meaning that the properties sheet came up directly, with no name
            // dialog. Zero means neither appeared within 6 s.
            var name = WaitFor(() => NewSheet(pid, before, dlg) != nint.Zero ? new nint(-1)
                : NameDialog(pid, before), 6000);
            if (name == nint.Zero)
            {
                LogAll(pid);
                return "timeout:name";
            }
            if (name != new nint(-1))
            {
                touched.Add(name);
                LogTree("name", name);
                var edit = Direct(name).FirstOrDefault(h => Cls(h) == "Edit");
                if (edit == nint.Zero)
                {
                    return "timeout:name-edit";
                }
                // the name goes in as one window message
                if (!SetText(edit, SchemeName))
                {
                    throw new Stalled();
                }
                Thread.Sleep(100);
                // The name is read back before OK, and a window that does not answer raises
                // Stalled.
                if (!Same(ReadText(edit, WM_GETTEXT, new nint(128), 128) ?? throw new Stalled(), SchemeName))
                {
                    return "timeout:name-text";
                }
                if (!Clear(gen, pid, name, before, "name-ok"))
                {
                    return "unexpected:name";
                }
                // The name dialog is added to the known set, so it is not counted as foreign while
                // the properties sheet is opening.
                before.Add(name);
                Press(name, IDOK);
            }
        }
        // </snippet>

        // --- 2. the Properties sheet: Grouping page ---
        // <snippet id="browser-drive-grouping">
        var props = WaitFor(() => NewSheet(pid, before, dlg), 8000);
        if (props == nint.Zero)
        {
            LogAll(pid);
            return "timeout:properties";
        }
        touched.Add(props);

        var grouping = GroupingPage(props);
        if (grouping == nint.Zero)
        {
            LogTree("properties", props);
            CancelBoth(gen, pid, props, dlg, before);
            return "timeout:grouping";
        }
        var list1 = Item(grouping, IdGroups[0]);
        _missing = [];
        // Every name is looked up in the level-1 combo's list, and the level's own combo must also
        // exist. Each level's own list is searched again when the value is set.
        for (var i = 0; i < _groups.Count; i++)
        {
            // a grouping Revit does not offer on this page cannot be picked — no substitute is picked
            if (Item(grouping, IdGroups[i]) == nint.Zero || FindCombo(list1, _groups[i]) < 0)
            {
                _missing.Add(_groups[i]);
            }
        }
        var sortCombo = Item(grouping, IdSort);
        if (_sort.Length > 0 && (sortCombo == nint.Zero || FindCombo(sortCombo, _sort) < 0))
        {
            _missing.Add(_sort);
        }
        // All names are checked before any combo is touched, so a missing one cancels the dialog
        // without having changed anything.
        if (_missing.Count > 0)
        {
            Log.Info("Browser: missing " + string.Join(" | ", _missing));
            CancelBoth(gen, pid, props, dlg, before);
            return "missing";
        }

        for (var i = 0; i < IdGroups.Length; i++)
        {
            var combo = Item(grouping, IdGroups[i]);
            if (combo == nint.Zero)
            {
                continue;
            }
            // Index 0 is treated as the blank entry. A level beyond the setup with no selection
            // (-1) or already at 0 is left as it is; otherwise it is set to 0.
            var have = Call(combo, CB_GETCURSEL, 0, IntPtr.Zero);
            int index;
            if (i < _groups.Count)
            {
                index = FindCombo(combo, _groups[i]);
                if (index < 0)
                {
                    _missing = [_groups[i]];
                    Log.Info($"Browser: missing at level {i + 1} {_groups[i]}");
                    CancelBoth(gen, pid, props, dlg, before);
                    return "missing";
                }
            }
            else if (have <= 0)
            {
                continue;   // blanking an already-blank level is not a step
            }
            else
            {
                index = 0;
            }
            if (have != index)
            {
                // CB_SETCURSEL sends no CBN_SELCHANGE, so the parent is notified by hand, and the
                // pause gives the page time to handle it before the next level.
                Call(combo, CB_SETCURSEL, index, IntPtr.Zero);
                Call(grouping, WM_COMMAND, MakeWParam(IdGroups[i], CBN_SELCHANGE), combo);
                Thread.Sleep(80);
            }
        }
        // With an empty sort key, both the sort key and its direction are left as they are.
        if (_sort.Length > 0)
        {
            var sort = FindCombo(sortCombo, _sort);
            if (sort < 0)
            {
                _missing = [_sort];
                CancelBoth(gen, pid, props, dlg, before);
                return "missing";
            }
            if (Call(sortCombo, CB_GETCURSEL, 0, IntPtr.Zero) != sort)
            {
                Call(sortCombo, CB_SETCURSEL, sort, IntPtr.Zero);
                Call(grouping, WM_COMMAND, MakeWParam(IdSort, CBN_SELCHANGE), sortCombo);
            }
            var asc = Item(grouping, IdAscending);
            // A BM_GETCHECK result of 1 means checked. Ascending is set and descending cleared by
            // hand, and then the page is sent the click notification.
            if (asc != nint.Zero && Call(asc, BM_GETCHECK, 0, IntPtr.Zero) != 1)
            {
                Call(asc, BM_SETCHECK, 1, IntPtr.Zero);
                var desc = Item(grouping, IdDescending);
                if (desc != nint.Zero)
                {
                    Call(desc, BM_SETCHECK, 0, IntPtr.Zero);
                }
                Call(grouping, WM_COMMAND, MakeWParam(IdAscending, BN_CLICKED), asc);
            }
        }
        // </snippet>

        // --- 3. confirm the grouping READ BACK, then OK out in order ---
        for (var i = 0; i < IdGroups.Length; i++)
        {
            var combo = Item(grouping, IdGroups[i]);
            if (combo == nint.Zero)
            {
                continue;
            }
            var cur = Call(combo, CB_GETCURSEL, 0, IntPtr.Zero);
            // Levels in the setup must read back their name. Levels beyond it must read back blank
            // (0) or no selection (-1).
            var ok = i < _groups.Count
                ? cur >= 0 && Same(ComboText(combo, cur), _groups[i])
                : cur <= 0;
            if (!ok)
            {
                LogTree("grouping", grouping);
                CancelBoth(gen, pid, props, dlg, before);
                return $"timeout:set-{i + 1}";
            }
        }
        if (_sort.Length > 0)
        {
            var cur = Call(sortCombo, CB_GETCURSEL, 0, IntPtr.Zero);
            if (cur < 0 || !Same(ComboText(sortCombo, cur), _sort))
            {
                LogTree("grouping", grouping);
                CancelBoth(gen, pid, props, dlg, before);
                return "timeout:set-sort";
            }
        }
        // only one press, on a window checked first
        if (!Clear(gen, pid, props, before, "properties-ok"))
        {
            return "unexpected:properties-ok";
        }
        Press(props, IDOK);
        // OK is posted, so the sheet is watched until it is destroyed or hidden: up to 6 s.
        if (!WaitGone(props, 6000))
        {
            LogAll(pid);
            return "timeout:properties-ok";
        }
        Thread.Sleep(200);

        // then the main dialog's OK, checked the same way
        if (!Clear(gen, pid, dlg, before, "ok"))
        {
            return "unexpected:ok";
        }
        Press(dlg, IDOK);
        if (!WaitGone(dlg, 6000))
        {
            LogAll(pid);
            return "timeout:ok";
        }
        return "ok";
        // </snippet>
    }

    /// <summary>
    /// The second pass: LanmeTo exists and is not the current organization. Opens the same dialog
    /// again, selects LanmeTo in the list, clicks its row and presses OK.
    /// </summary>
    private string Tick(int gen, int pid, List<nint> touched)
    {
        var main = WaitMain(pid, touched);
        if (main is null)
        {
            return "timeout:open";
        }
        var (dlg, page) = main.Value;
        var before = new HashSet<nint>(Dialogs(pid));

        var list = Item(page, IdList);
        var index = FindListItem(list, SchemeName);
        if (index < 0)
        {
            LogTree("tick", dlg);
            if (Clear(gen, pid, dlg, before, "tick-cancel"))
            {
                Press(dlg, IDCANCEL);
                WaitGone(dlg, 4000);
            }
            return "timeout:tick-missing";
        }
        // <snippet id="browser-drive-select">
        if (!Clear(gen, pid, dlg, before, "tick"))
        {
            return "unexpected:tick";
        }
        Call(list, LB_SETCURSEL, index, IntPtr.Zero);
        Call(page, WM_COMMAND, MakeWParam(IdList, LBN_SELCHANGE), list);

        var rect = ItemRect(list, index);
        // The row height sets both offsets, so the click lands half a row in from the left edge,
        // centred vertically. The floor of 8 keeps a zero-height rect at 4,4. For example, a row
        // with Top 34 and Bottom 51 gives a click at (Left + 8, 42).
        var rowHeight = Math.Max(8, rect.Bottom - rect.Top);
        var lParam = MakeLParam(rect.Left + (rowHeight / 2), rect.Top + (rowHeight / 2));
        // The click is posted and returns at once, so the 300 ms pause lets the list handle both
        // messages before OK is checked.
        PostMessage(list, WM_LBUTTONDOWN, new nint(MK_LBUTTON), lParam);
        PostMessage(list, WM_LBUTTONUP, nint.Zero, lParam);
        Thread.Sleep(300);
        if (!Clear(gen, pid, dlg, before, "tick-ok"))
        {
            return "unexpected:tick-ok";
        }
        Press(dlg, IDOK);
        if (!WaitGone(dlg, 6000))
        {
            LogAll(pid);
            return "timeout:tick-ok";
        }
        return "ok";
        // </snippet>
    }

    /// <summary>The main dialog (a property sheet with the organization list) and its first page.</summary>
    private static (nint Dialog, nint Page)? WaitMain(int pid, List<nint> touched)
    {
        // This waits up to 15 s for a sheet where one of the pages holds both the organization
        // list and the New button.
        var main = WaitFor(() => Dialogs(pid).FirstOrDefault(d => IsSheet(d)
            && Pages(d).Any(p => Item(p, IdList) != nint.Zero && Item(p, IdNew) != nint.Zero)), 15000);
        if (main == nint.Zero)
        {
            return null;
        }
        touched.Add(main);
        Thread.Sleep(250);
        // PSM_GETCURRENTPAGEHWND returns whichever page is showing, so the first page is selected
        // first.
        Call(main, PSM_SETCURSEL, 0, IntPtr.Zero);
        Thread.Sleep(150);
        var page = CallPtr(main, PSM_GETCURRENTPAGEHWND, IntPtr.Zero, IntPtr.Zero);
        if (page == nint.Zero || Item(page, IdList) == nint.Zero)
        {
            LogTree("main", main);
            return null;
        }
        return (main, page);
    }

    /// <summary>
    /// The Grouping page — the page order is probed, never assumed.
    /// </summary>
    private static nint GroupingPage(nint props)
    {
        // Page 1 is tried first, then 0, 2 and 3. The first page that holds the level-1 combo wins
        // and is left selected.
        foreach (var index in new[] { 1, 0, 2, 3 })
        {
            Call(props, PSM_SETCURSEL, index, IntPtr.Zero);
            Thread.Sleep(200);
            var page = CallPtr(props, PSM_GETCURRENTPAGEHWND, IntPtr.Zero, IntPtr.Zero);
            if (page != nint.Zero && Item(page, IdGroups[0]) != nint.Zero)
            {
                return page;
            }
        }
        return nint.Zero;
    }

    /// <summary>
    /// Before pressing anything: the attempt is still current, the target window is up and enabled,
    /// and no unknown dialog has come up.
    /// </summary>
    private bool Clear(int gen, int pid, nint target, ICollection<nint> known, string step)
    {
        if (!Current(gen))
        {
            return false;
        }
        var wait = Stopwatch.StartNew();
        // The target gets up to 1.5 s to become a visible, enabled window. A window that stays
        // disabled gets no press.
        while (!IsWindow(target) || !IsWindowVisible(target) || !IsWindowEnabled(target))
        {
            if (wait.ElapsedMilliseconds > 1500)
            {
                Log.Info($"Browser: {step} — window not enabled, nothing pressed");
                LogAll(pid);
                return false;
            }
            Thread.Sleep(100);
        }
        // A dialog that is neither known nor a child of a known one would take the press.
        var foreign = Dialogs(pid).Where(d => d != target && !known.Contains(d)
            && !IsChild(target, d) && !known.Any(k => IsChild(k, d))).ToList();
        if (foreign.Count > 0)
        {
            Log.Info($"Browser: {step} — unexpected window, nothing pressed");
            foreach (var f in foreign)
            {
                LogTree("unexpected", f);
            }
            return false;
        }
        // Current is checked again, since the wait and the enumeration take time, and Done or a
        // new Launch may have come in.
        return Current(gen);
    }

    /// <summary>
    /// Cancels the Properties sheet and — only after IT is gone — the main dialog. Nothing else
    /// is pressed; a window that did not close afterwards is left for Revit, never forced shut.
    /// </summary>
    private void CancelBoth(int gen, int pid, nint props, nint dlg, ICollection<nint> known)
    {
        // Each step stops at the first failure, so the main dialog is only cancelled once the
        // sheet has closed.
        if (!Clear(gen, pid, props, known, "cancel-properties"))
        {
            return;
        }
        Press(props, IDCANCEL);
        if (!WaitGone(props, 4000))
        {
            return;
        }
        Thread.Sleep(150);
        if (!Clear(gen, pid, dlg, known, "cancel"))
        {
            return;
        }
        Press(dlg, IDCANCEL);
        WaitGone(dlg, 4000);
    }

    /// <summary>
    /// The press is posted, so the worker is not blocked while the dialog handles OK or Cancel.
    /// lParam carries the button's handle, as a real click would.
    /// </summary>
    private static void Press(nint dialog, int id) =>
        PostMessage(dialog, WM_COMMAND, MakeWParam(id, BN_CLICKED), Item(dialog, id));

    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Trimmed, case-insensitive match against the list's own strings.</summary>
    private static int FindListItem(nint list, string text)
    {
        var count = Call(list, LB_GETCOUNT, 0, IntPtr.Zero);
        // At most 500 rows are read. Rows with no text or more than 1024 characters are skipped
        // and never match.
        for (var i = 0; i < count && i < 500; i++)
        {
            var len = Call(list, LB_GETTEXTLEN, i, IntPtr.Zero);
            if (len <= 0 || len > ItemChars)
            {
                continue;
            }
            var value = ReadText(list, LB_GETTEXT, new nint(i), ItemChars) ?? throw new Stalled();
            if (Same(value, text))
            {
                return i;
            }
        }
        return -1;
    }

    private static int FindCombo(nint combo, string text)
    {
        var count = Call(combo, CB_GETCOUNT, 0, IntPtr.Zero);
        for (var i = 0; i < count && i < 500; i++)
        {
            if (Same(ComboText(combo, i), text))
            {
                return i;
            }
        }
        return -1;
    }

    private static string ComboText(nint combo, int index)
    {
        var len = Call(combo, CB_GETLBTEXTLEN, index, IntPtr.Zero);
        // Empty items and items over 1024 characters come back as "", so they match only an empty
        // name.
        return len <= 0 || len > ItemChars ? "" : ReadText(combo, CB_GETLBTEXT, new nint(index), ItemChars) ?? throw new Stalled();
    }

    // ---- plumbing -----------------------------------------------------------------------------

    /// <summary>Ends the attempt: bumping the generation keeps the task from answering later.</summary>
    private void Done(string json)
    {
        // The generation is bumped before _running is cleared, so a drive from this attempt is
        // already stale when a new Start can begin.
        Interlocked.Increment(ref _gen);
        Volatile.Write(ref _running, 0);
        _send(json);
    }

    private static string Ok(string name, bool already, bool created = false) =>
        "{\"type\":\"organized\",\"ok\":true,\"name\":" + Json.Str(name) +
        ",\"already\":" + (already ? "true" : "false") +
        ",\"created\":" + (created ? "true" : "false") + "}";

    private static string Fail(string reason, string message, IList<string>? missing, string previous = "") =>
        "{\"type\":\"organized\",\"ok\":false,\"reason\":" + Json.Str(reason) +
        ",\"missing\":" + Json.Arr(missing ?? []) + ",\"message\":" + Json.Str(message) +
        ",\"previous\":" + Json.Str(previous) + "}";

    /// <summary>Logs every visible dialog of this process.</summary>
    private static void LogAll(int pid)
    {
        foreach (var d in Dialogs(pid))
        {
            LogTree("open", d);
        }
    }

    private static void LogTree(string where, nint root)
    {
        try
        {
            var sb = new StringBuilder();
            Tree(sb, root, 0);
            Log.Info($"Browser tree ({where}):{Environment.NewLine}{sb}");
        }
        catch (Exception e)
        {
            Log.Write("Browser.LogTree", e);
        }
    }

    private static void Tree(StringBuilder sb, nint h, int depth)
    {
        sb.Append(new string(' ', depth * 2)).Append('[').Append(Cls(h)).Append("] id=").Append(GetDlgCtrlID(h))
            .Append(" vis=").Append(IsWindowVisible(h)).Append(" en=").Append(IsWindowEnabled(h))
            .Append(" '").Append(ReadText(h, WM_GETTEXT, new nint(256), 256) ?? "?").Append('\'')
            .AppendLine();
        // The dump stops at depth 3: the root and three levels below it.
        if (depth >= 3)
        {
            return;
        }
        foreach (var c in Direct(h))
        {
            Tree(sb, c, depth + 1);
        }
    }

    private static nint WaitFor(Func<nint> probe, int timeoutMs)
    {
        var wait = Stopwatch.StartNew();
        while (wait.ElapsedMilliseconds < timeoutMs)
        {
            var h = probe();
            if (h != nint.Zero)
            {
                return h;
            }
            Thread.Sleep(120);
        }
        return nint.Zero;
    }

    private static bool WaitGone(nint h, int timeoutMs)
    {
        var wait = Stopwatch.StartNew();
        while (wait.ElapsedMilliseconds < timeoutMs)
        {
            if (!IsWindow(h) || !IsWindowVisible(h))
            {
                return true;
            }
            Thread.Sleep(120);
        }
        return false;
    }

    private static List<nint> Dialogs(int pid)
    {
        var tops = new List<nint>();
        // This collects the visible top-level windows of this process, then every dialog-class
        // (#32770) window among them and their visible descendants. Property-sheet pages are
        // #32770 children, so they are included.
        EnumWindows((h, _) =>
        {
            GetWindowThreadProcessId(h, out var owner);
            if (owner == pid && IsWindowVisible(h))
            {
                tops.Add(h);
            }
            return true;
        }, nint.Zero);
        var all = new List<nint>();
        foreach (var top in tops)
        {
            if (Cls(top) == "#32770" && !all.Contains(top))
            {
                all.Add(top);
            }
            foreach (var child in Kids(top))
            {
                if (Cls(child) == "#32770" && IsWindowVisible(child) && !all.Contains(child))
                {
                    all.Add(child);
                }
            }
        }
        return all;
    }

    /// <summary>A property-sheet window: carries the SysTabControl32 that holds its pages.</summary>
    private static bool IsSheet(nint h)
    {
        var tab = Item(h, IdTabs);
        return tab != nint.Zero && Cls(tab) == "SysTabControl32";
    }

    /// <summary>
    /// Every page of a property sheet — as many as its tab control reports (at most 16),
    /// 8 when the count cannot be read.
    /// </summary>
    private static List<nint> Pages(nint sheet)
    {
        var pages = new List<nint>();
        // When the tab count cannot be read or is not positive, 8 pages are probed. A larger count
        // is capped at 16.
        var expected = 8;
        var tab = Item(sheet, IdTabs);
        if (tab != nint.Zero && TrySend(tab, TCM_GETITEMCOUNT, IntPtr.Zero, IntPtr.Zero, out var tabs))
        {
            var n = (int)tabs.ToInt64();
            if (n > 0)
            {
                expected = Math.Min(n, 16);
            }
        }
        for (var index = 0; index < expected; index++)
        {
            // The loop stops at the first index the sheet does not answer. A zero handle is
            // skipped, not counted.
            if (!TrySend(sheet, PSM_INDEXTOHWND, new nint(index), IntPtr.Zero, out var page))
            {
                break;
            }
            if (page != nint.Zero)
            {
                pages.Add(page);
            }
        }
        return pages;
    }

    private static nint NewSheet(int pid, ICollection<nint> before, nint main) =>
        Dialogs(pid).FirstOrDefault(d => d != main && !before.Contains(d) && IsSheet(d));

    private static nint NameDialog(int pid, ICollection<nint> before)
    {
        var dlgs = Dialogs(pid);
        // Sheet pages are excluded, because a page with an edit box would otherwise pass for the
        // name dialog.
        var pages = new HashSet<nint>(dlgs.Where(IsSheet).SelectMany(Pages));
        return dlgs.FirstOrDefault(d => !before.Contains(d) && !IsSheet(d) && !pages.Contains(d)
            && Direct(d).Any(h => Cls(h) == "Edit"));
    }

    /// <summary>All descendants, through EnumChildWindows.</summary>
    private static List<nint> Kids(nint parent)
    {
        var list = new List<nint>();
        EnumChildWindows(parent, (h, _) => { list.Add(h); return true; }, nint.Zero);
        return list;
    }

    /// <summary>
    /// DIRECT children only.
    /// </summary>
    private static List<nint> Direct(nint parent)
    {
        var list = new List<nint>();
        for (var c = GetWindow(parent, GW_CHILD); c != nint.Zero; c = GetWindow(c, GW_HWNDNEXT))
        {
            list.Add(c);
        }
        return list;
    }

    private static nint Item(nint parent, int id) => parent == nint.Zero ? nint.Zero : GetDlgItem(parent, id);

    private static string Cls(nint h)
    {
        var buffer = new StringBuilder(128);
        GetClassName(h, buffer, buffer.Capacity);
        return buffer.ToString();
    }

    private static bool TrySend(nint h, uint msg, nint wParam, nint lParam, out nint result) =>
        SendMessageTimeout(h, msg, wParam, lParam, SMTO_ABORTIFHUNG, 3000, out result) != nint.Zero;

    private static nint CallPtr(nint h, uint msg, nint wParam, nint lParam) =>
        TrySend(h, msg, wParam, lParam, out var result) ? result : throw new Stalled();

    private static int Call(nint h, uint msg, int wParam, nint lParam) => Call(h, msg, new nint(wParam), lParam);

    private static int Call(nint h, uint msg, nint wParam, nint lParam) =>
        (int)CallPtr(h, msg, wParam, lParam).ToInt64();

    private static string? ReadText(nint h, uint msg, nint wParam, int chars)
    {
        // The buffer holds `chars` UTF-16 units plus a terminator, so 1024 chars takes 2050 bytes.
        // The first unit is zeroed, so an unwritten buffer reads as empty.
        var buffer = Marshal.AllocHGlobal((chars + 1) * 2);
        Marshal.WriteInt16(buffer, 0, 0);
        if (!TrySend(h, msg, wParam, buffer, out var len))
        {
            return null;
        }
        try
        {
            // The reply is the number of characters copied, and it is clamped to the buffer size.
            return len.ToInt64() <= 0 ? "" : Marshal.PtrToStringUni(buffer, Math.Min((int)len.ToInt64(), chars)) ?? "";
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static bool SetText(nint h, string text)
    {
        var buffer = Marshal.StringToHGlobalUni(text);
        var sent = TrySend(h, WM_SETTEXT, nint.Zero, buffer, out _);
        Marshal.FreeHGlobal(buffer);
        return sent;
    }

    private static RECT ItemRect(nint list, int index)
    {
        var buffer = Marshal.AllocHGlobal(Marshal.SizeOf<RECT>());
        if (!TrySend(list, LB_GETITEMRECT, new nint(index), buffer, out _))
        {
            throw new Stalled();
        }
        try
        {
            return Marshal.PtrToStructure<RECT>(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// The notification code goes in the high word and the control id in the low word. For example,
    /// (2356, 1), with 2356 = 0x934, gives 0x00010934.
    /// </summary>
    private static nint MakeWParam(int low, int high) => new((high << 16) | (low & 0xFFFF));
    /// <summary>
    /// y goes in the high word and x in the low word. For example, x = 8 and y = 42 give
    /// 0x002A0008.
    /// </summary>
    private static nint MakeLParam(int x, int y) => new((y << 16) | (x & 0xFFFF));

    private sealed class Stalled : Exception;

    private delegate bool EnumProc(nint hwnd, nint lParam);

    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }
}

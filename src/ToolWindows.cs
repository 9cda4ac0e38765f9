/*
 * Ribbon commands that each open one web tool window, one class per button. Each class sets only
 * the Tool name and marks the command ReadOnly; all other behaviour comes from the OpenToolCommand
 * base. ToolWindow.Show accepts only names made of 1 to 32 lowercase letters, digits or hyphens,
 * and refuses any other name with an "Unknown tool" message. Every name here keeps to that
 * pattern.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

// ---------------------------------------------------------------------------
//  Per-tool ribbon buttons. Each subclasses the OpenToolCommand base and only
//  names the tool it opens.
// ---------------------------------------------------------------------------

[Transaction(TransactionMode.ReadOnly)]
public class ToolTabloGorCommand : OpenToolCommand
{
    /// <summary>
    /// ToolWindow keeps one window per tool name and compares names by ordinal, so "tablogor" and
    /// "tablo" get separate windows. They share no state.
    /// </summary>
    protected override string Tool => "tablogor";
}

/// <summary>
/// Every class here carries ReadOnly transaction mode. A button copied from these should keep the
/// attribute, since only the name differs between them.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class ToolRevRaporCommand : OpenToolCommand
{
    protected override string Tool => "revrapor";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolStilCommand : OpenToolCommand
{
    protected override string Tool => "stil";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolFiltreCommand : OpenToolCommand
{
    protected override string Tool => "filtre";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolSablonStdCommand : OpenToolCommand
{
    protected override string Tool => "sablonstd";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolAntetCommand : OpenToolCommand
{
    protected override string Tool => "antet";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolFoyCommand : OpenToolCommand
{
    protected override string Tool => "foy";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolFparamCommand : OpenToolCommand
{
    protected override string Tool => "fparam";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolTopluCommand : OpenToolCommand
{
    protected override string Tool => "toplu";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolCogaltCommand : OpenToolCommand
{
    protected override string Tool => "cogalt";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolAtamaCommand : OpenToolCommand
{
    protected override string Tool => "atama";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolGizleCommand : OpenToolCommand
{
    protected override string Tool => "gizle";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolHizaCommand : OpenToolCommand
{
    protected override string Tool => "hiza";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolDwgCommand : OpenToolCommand
{
    protected override string Tool => "dwg";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolAdCommand : OpenToolCommand
{
    protected override string Tool => "ad";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolNumaraCommand : OpenToolCommand
{
    protected override string Tool => "numara";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolTabloCommand : OpenToolCommand
{
    protected override string Tool => "tablo";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolExcelCommand : OpenToolCommand
{
    protected override string Tool => "excel";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolPaftaCommand : OpenToolCommand
{
    protected override string Tool => "pafta";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolCiktiCommand : OpenToolCommand
{
    protected override string Tool => "cikti";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolNwcCommand : OpenToolCommand
{
    protected override string Tool => "nwc";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolTavanCommand : OpenToolCommand
{
    protected override string Tool => "tavan";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolGorunusCommand : OpenToolCommand
{
    /// <summary>
    /// To add a tool, add one more subclass like this with a name no other class uses. If two
    /// buttons used the same name, the second would only bring the first one's open window to the
    /// front.
    /// </summary>
    protected override string Tool => "gorunus";
}

// A stand-in for Revit's API (RevitAPI.dll), written from the add-in's calls: what the model clean-up,
// model health, warning, duplicate wall and datum pin tools read and change (purgeable elements,
// templates and filters in use, warnings, worksets deletion, groups...). Plain in-memory model state.
namespace Autodesk.Revit.DB;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace LanmeTo.Revit.Tests;

public class SectionBoxTests
{
    [Fact]
    public void NoDocumentIsCancelled()
    {
        var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        string message = "";
        Assert.Equal(Result.Cancelled, new SectionBoxCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet()));
    }
}

using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// The panel's "Sync" button — the same Sync button Revit shows, run over the evidence channel.
///
/// Synchronizes with central only. Relinquish runs as well, because that is what the Sync
/// button does by default — otherwise elements owned by this user stay checked out and the
/// button behaves differently here than in Revit, which would be the worse surprise. Local
/// saves run before and after; the comment is empty and the central is not compacted.
/// </summary>
internal static class SyncCommand
{
    /// <summary>
    /// Does not wait for a lock. Auto-answering keeps the panel's button meaning "one attempt now",
    /// the same as the Sync button asks "do it now".
    /// </summary>
    internal sealed class DoNotWaitForLock : ICentralLockedCallback
    {
        public bool ShouldWaitForLockAvailability() => false;
    }

    /// <summary>
    /// Returns a "synced" JSON message either way. ok is true only when SynchronizeWithCentral
    /// returns without throwing; every early return and every catch leaves it false.
    /// </summary>
    public static string Run(UIApplication ui, out bool ok)
    {
        // Set before any check so every early return reports failure through the out parameter.
        ok = false;
        var doc = ui.ActiveUIDocument?.Document;
        if (doc == null || doc.IsFamilyDocument)
            return Fail("noDocument", "Açık bir proje modeli yok. / No project model is open.");
        if (doc.IsDetached)
            return Fail("detached", "Bu dosya merkez dosyadan ayrılmış (detached); senkronize edilecek merkez yok. / This file is detached from central; there is no central to synchronize with.");
        if (!doc.IsWorkshared)
            return Fail("notWorkshared", "Model iş paylaşımına açık değil; merkez dosyası yok. / The model is not workshared; it has no central model.");
        // Only a definite true stops the sync; any other result lets it proceed.
        if (PracticeStatus.IsCentralItself(doc) == true)
            return Fail("onCentral", "Açık dosya merkez dosyanın kendisi. Merkezde çalışılmaz; yerel dosya açın. / The open file is the central model itself. Work in a local file instead.");

        try
        {
            var twc = new TransactWithCentralOptions();
            // Never wait for a lock: waiting leaves the panel's Sync button stuck behind a hidden modal.
            twc.SetLockCallback(new DoNotWaitForLock());
            var swc = new SynchronizeWithCentralOptions
            {
                SaveLocalBefore = true,
                SaveLocalAfter = true,
                Comment = "",
                Compact = false,
            };
            // True relinquishes everything this user owns, as the class summary describes; without
            // it, borrowed elements stay checked out after the sync.
            swc.SetRelinquishOptions(new RelinquishOptions(true));
            doc.SynchronizeWithCentral(twc, swc);
            ok = true;
            Log.Info("Sync ok");
            return "{\"type\":\"synced\",\"ok\":true,\"document\":" + Json.Str(doc.Title) + "}";
        }
        catch (CentralModelContentionException)
        {
            Log.Info("Sync busy");
            return Fail("busy", "Merkez dosya şu anda başka birinin senkronizasyonu yüzünden kilitli; biraz sonra yeniden deneyin. / The central model is locked by someone else's synchronization; try again shortly.");
        }
        catch (Exception ex)
        {
            Log.Write("Sync", ex);
            return Fail("failed", ex.Message);
        }
    }

    private static string Fail(string reason, string message) =>
        "{\"type\":\"synced\",\"ok\":false,\"reason\":" + Json.Str(reason) + ",\"message\":" + Json.Str(message) + "}";
}

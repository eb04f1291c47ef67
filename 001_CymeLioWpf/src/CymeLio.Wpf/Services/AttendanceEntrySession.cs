/*
 * Ties attendance entry for one menu and factory to the user, server session, database and device
 * captured at construction. Every remote call and draft read re-checks that owner and the needed
 * permissions both before and after the await. Drafts are stored as JSON, encrypted with DPAPI for
 * the current Windows user. A SHA-256 of the directory, owner, factory and menu serves both as the
 * DPAPI entropy and as the hex file name. A checkpoint writes a `.tmp` file and commits it through
 * `PayrollFile.CommitAsync`; `CompleteAsync` deletes both files.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using CymeLio.Application.Services;
using CymeLio.Core;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Infrastructure.Transport;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.ViewModels;

namespace CymeLio.Wpf.Services;
using App = CymeLio.Application;

/// <summary>Giám sát phiên còn cần nạp, kèm sản phẩm mặc định; lưu bảo mật theo người dùng và phiên.</summary>
public sealed class AttendanceEntrySession : IAttendanceEntrySession
{
    private readonly RemoteAppStore _remote;
    private readonly PresentationContext _ui;
    private readonly MenuId _menu;
    private readonly long _factory;
    private readonly (long? User, Guid Session, Guid Database, string Device) _owner;
    private readonly byte[] _entropy;
    private readonly string _path;
    public IAttendanceProductDefaults ProductDefaults { get; }
    public AttendanceEntrySession(RemoteAppStore remote, PresentationContext ui, MenuId menu,
        long factory, string directory)
    {
        (_remote, _ui, _menu, _factory) = (remote, ui, menu, factory);
        _owner = Owner();
        // The hash leaves out the session id, so the same user, database, device, factory and menu
        // find the same draft across server sessions. SHA-256 gives 32 bytes, so the file name is
        // 64 hex characters plus `.dat`.
        _entropy = SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{Path.GetFullPath(directory)}|{_owner.Database}|{_owner.User}|{_owner.Device}|{factory}|{(int)menu}"));
        _path = Path.Combine(directory, Convert.ToHexString(_entropy) + ".dat");
        string defaultsExtension = menu == MenuId.Sorting
            ? ".sorting-products.json" : ".attendance-products.json";
        // `ChangeExtension` replaces `.dat`, so the Sorting menu gets
        // `<hash>.sorting-products.json` and every other menu gets
        // `<hash>.attendance-products.json` next to the draft.
        ProductDefaults = new AttendanceProductDefaults(Path.ChangeExtension(_path, defaultsExtension),
            ui.Clock, CheckAccess);
    }

    private (long? User, Guid Session, Guid Database, string Device) Owner() =>
        (_ui.Session.User?.Id, _ui.Session.ServerSessionId, _ui.Session.DatabaseId, _ui.Device.Get().DeviceId);
    public void CheckAccess()
    {
        CheckOwner();
        // Fails when the account is blocked, or when the user has lost either the menu or
        // `CreateWpfAttendance` on this factory.
        if (_ui.Session.AccountBlocked
            || !Access.Can(_ui.Session.User, _menu, AppPlatform.Wpf, _factory)
            || !Access.CanPerform(_ui.Session.User, ActionPermission.CreateWpfAttendance, AppPlatform.Wpf, _factory))
            throw new PermissionException("Phiên hoặc quyền tạo chấm công tại xưởng đã thay đổi. Hãy mở lại màn hình.");
    }
    private void CheckOwner()
    {
        (long? User, Guid Session, Guid Database, string Device) expected = Owner();
        // `Equals` lets a null user id match a null user id. Empty database or session ids are
        // rejected even when they are unchanged.
        if (!Equals(expected.User, _owner.User) || expected.Session != _owner.Session
            || expected.Database != _owner.Database || expected.Device != _owner.Device
            || _owner.Database == Guid.Empty || _owner.Session == Guid.Empty)
            throw new PermissionException("Phiên tạo chấm công đã thay đổi. Hãy mở lại màn hình.");
    }
    public async Task<AppState> CatalogAsync()
    {
        CheckAccess();
        // The factory scope stays open across the await. The second `CheckAccess` discards the
        // result if the session or rights changed while the call ran.
        using var scope = _ui.Session.UseFactory(_factory);
        AppState catalog = await _remote.ReadEntryCatalogAsync(_menu);
        CheckAccess();
        return catalog;
    }
    public async Task<App.AttendanceResult> SendAsync(App.RemoteCall call, Guid workflow)
    {
        CheckAccess();
        using var scope = _ui.Session.UseFactory(_factory);
        // The "N" format gives the workflow id as 32 hex digits with no hyphens.
        using var activity = _ui.Session.UseSession(workflow.ToString("N"));
        App.AttendanceResult result = await _remote.SubmitEntryAsync(call);
        CheckAccess();
        return result;
    }
    public async Task SetMemberWorkingAsync(App.RemoteCall call, Guid workflow)
    {
        CheckAccess();
        if (_menu != MenuId.Packing || call.FactoryId != _factory)
            throw new PermissionException("Tạm nghỉ chỉ dùng trong chấm công Đóng gói của xưởng đang mở.");
        App.Services.GroupService.RequireSetMemberWorking(_ui.Session.User, AppPlatform.Wpf, _factory);
        using var scope = _ui.Session.UseFactory(_factory);
        using var activity = _ui.Session.UseSession(workflow.ToString("N"));
        await _remote.SetEntryMemberWorkingAsync(call);
        CheckAccess();
    }
    public async Task<AttendanceEntryDraft?> RestoreAsync()
    {
        CheckAccess();
        AttendanceEntryDraft? value = await Task.Run(() =>
        {
            if (!File.Exists(_path))
            {
                // Only the `.tmp` is left, meaning a checkpoint wrote it but never committed. The
                // method throws rather than returning null, so the leftover is not overwritten by
                // a fresh start.
                if (File.Exists(_path + ".tmp")) throw new IOException("Còn bản nháp cần phục hồi. Giữ tệp để đối chiếu.");
                return null;
            }
            // `Unprotect` fails for another Windows user or different entropy. A stored JSON
            // `null` deserializes to null and becomes `InvalidDataException`.
            return JsonSerializer.Deserialize<AttendanceEntryDraft>(
                    ProtectedData.Unprotect(File.ReadAllBytes(_path), _entropy,
                        DataProtectionScope.CurrentUser))
                   ?? throw new InvalidDataException("Không đọc được bản nháp.");
        });
        CheckAccess();
        return value;
    }
    public Task CheckpointAsync(AttendanceEntryDraft draft)
    {
        // The draft is serialized on the caller's thread, so changes made to it after this call do
        // not reach the written bytes.
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(draft);
        return Task.Run(async () =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string temporary = _path + ".tmp";
            // `FileMode.Create` truncates any earlier `.tmp`. Together, `WriteThrough` and
            // `Flush(true)` push the encrypted bytes to disk before the commit.
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(ProtectedData.Protect(data, _entropy, DataProtectionScope.CurrentUser));
                stream.Flush(true);
            }
            await PayrollFile.CommitAsync(temporary, _path, CancellationToken.None, true, CheckAccess);
        });
    }
    public Task CompleteAsync() => Task.Run(() =>
    {
        // Only the owner is checked, not permissions, so a draft can still be cleared after the
        // rights are revoked.
        CheckOwner();
        try
        {
            // The `.tmp` is deleted first, so a failure between the two deletes never leaves an
            // orphan that would make `RestoreAsync` throw. `File.Delete` ignores missing files but
            // not a missing directory.
            File.Delete(_path + ".tmp");
            CheckOwner();
            File.Delete(_path);
        }
        catch (DirectoryNotFoundException) { }
    });
}

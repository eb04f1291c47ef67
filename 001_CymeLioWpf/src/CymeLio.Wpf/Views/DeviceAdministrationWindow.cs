/*
 * Builds an admin window for app release and device management. It fetches one JSON state snapshot
 * from the device access store, then renders releases, version policies, user accounts, devices
 * and history for the selected platform and channel. Every button goes through Run, which blocks
 * re-entry and checks that the admin session captured at construction is still current. Each
 * change goes through Mutate. Mutate reuses a request id when the same change is retried, and
 * reloads the snapshot after a success. Until that reload succeeds, further changes are refused.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using CymeLio.Application;
using CymeLio.Core.Models;
using CymeLio.Core.Rules;
using CymeLio.Wpf.Controls;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.Views;

/// <summary>
/// Modal window whose filters, tabs and footer are built in code. All server data lives in the
/// single _data snapshot.
/// </summary>
public sealed class DeviceAdministrationWindow : DialogWindow
{
    private readonly IDeviceAccessStore _store;
    private readonly CurrentSession _session;
    /// <summary>
    /// The user id, server session id and database id are copied once at construction. HasOwner
    /// compares the live session against these copies, so a later login or switch to another
    /// database disables the window's actions.
    /// </summary>
    private readonly long? _userId;
    private readonly Guid _serverSessionId, _databaseId;
    /// <summary>
    /// Set by the Closed handler so errors that arrive after closing are not written to the status
    /// line.
    /// </summary>
    private bool _closed;
    private readonly ComboBox _scope = new() { ItemsSource = new[] { "android", "ios", "wpf" }, SelectedIndex = 2, MinWidth = 130 };
    private readonly ComboBox _channel = new() { ItemsSource = new[] { "production", "qa" }, SelectedIndex = 0, MinWidth = 150 };
    private readonly ComboBox _current = new() { MinWidth = 240, DisplayMemberPath = nameof(Pick.Label), SelectedValuePath = nameof(Pick.Id) };
    private readonly ComboBox _minimum = new() { MinWidth = 240, DisplayMemberPath = nameof(Pick.Label), SelectedValuePath = nameof(Pick.Id) };
    private readonly ComboBox _users = new() { MinWidth = 240, DisplayMemberPath = nameof(Pick.Label), SelectedValuePath = nameof(Pick.Id) };
    private readonly DataGrid _releases = new() { MinHeight = 120 }, _devices = new() { MinHeight = 120, FrozenColumnCount = 2 }, _history = new() { MinHeight = 120 };
    private readonly TextBox _reason = new() { MinWidth = 250, MaxLength = 1000 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 8, 0, 0) };
    private readonly LoadingIndicator _loading = new() { Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center };
    private readonly Grid _body = new() { Margin = new Thickness(16) };
    private string Scope => (string)_scope.SelectedItem;
    private string Channel => (string)_channel.SelectedItem;
    /// <summary>
    /// Last state snapshot. It is only meaningful once _loaded is true, and Rows guards every read
    /// with that flag.
    /// </summary>
    private JsonElement _data;
    /// <summary>
    /// _busy guards Run against overlapping actions. _needsReload is raised after a successful
    /// change and cleared only by a successful Load.
    /// </summary>
    private bool _busy, _loaded, _needsReload;
    /// <summary>
    /// Remembers the id and the path-plus-body signature of a change that has not yet succeeded.
    /// Retrying the identical change therefore sends the same requestId.
    /// </summary>
    private Guid? _pendingRequest; private string _pendingSignature;
    public DeviceAdministrationWindow(IDeviceAccessStore store, CurrentSession session)
    {
        _store = store; _session = session; Title = "Quản lý phiên bản và thiết bị"; _userId = session.User?.Id; _serverSessionId = session.ServerSessionId; _databaseId = session.DatabaseId;
        // Closing can happen while an awaited request is still in flight, so later code checks
        // this flag instead of touching a closed window.
        Closed += (_, _) => _closed = true;
        Columns(_releases, ("Phiên bản", nameof(ReleaseRow.Version)), ("Build", nameof(ReleaseRow.Build)), ("Trạng thái", nameof(ReleaseRow.Status)));
        Columns(_devices, ("Tài khoản", nameof(DeviceRow.Account)), ("Code", nameof(DeviceRow.Code)), ("Thiết bị", nameof(DeviceRow.Device)),
            ("Phiên bản app", nameof(DeviceRow.Version)), ("Build", nameof(DeviceRow.Build)), ("Hệ điều hành", nameof(DeviceRow.OperatingSystem)), ("Phiên bản HĐH", nameof(DeviceRow.OsVersion)),
            ("Trạng thái", nameof(DeviceRow.Status)), ("Nền tảng", nameof(DeviceRow.Scope)), ("Kênh", nameof(DeviceRow.Channel)),
            ("Đăng nhập gần nhất", nameof(DeviceRow.LastLogin)), ("UUID thiết bị", nameof(DeviceRow.Uuid)));
        // These paths match the property names of the anonymous objects built for history in
        // Render.
        Columns(_history, ("Thao tác", "Action"), ("Admin", "Admin"), ("Thời điểm", "Time"), ("Lý do", "Reason"));
        Width = 1140; Height = 820; MinWidth = 640; MinHeight = 640;
        _body.RowDefinitions.Add(new() { Height = GridLength.Auto }); _body.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) }); _body.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var filter = Row(); filter.Children.Add(Label("Nền tảng", _scope)); filter.Children.Add(Label("Kênh phát hành", _channel)); filter.Children.Add(Button("Tải lại", Load)); _body.Children.Add(filter);
        var tabs = new TabControl();
        // Both policy pickers share the same published-release options. The two force buttons
        // differ only in whether every platform of the channel is targeted.
        var policy = new StackPanel(); var policyRow = new AdaptiveGrid { MinimumColumnWidth = 240, MaximumColumns = 2, Gap = 12 }; policyRow.Children.Add(Label("Bản hiện hành", _current)); policyRow.Children.Add(Label("Phiên bản tối thiểu", _minimum)); policy.Children.Add(policyRow); policy.Children.Add(Label("Lý do thay đổi", _reason)); var policyActions = Row(); policyActions.Children.Add(Button("Áp dụng chính sách", Apply)); policyActions.Children.Add(Button("Bắt buộc cập nhật nền tảng này", () => Force(false))); policyActions.Children.Add(Button("Bắt buộc cập nhật tất cả nền tảng", () => Force(true))); policy.Children.Add(policyActions);
        var releaseActions = Row(); releaseActions.Children.Add(Button("Đăng ký bản phát hành", Register)); releaseActions.Children.Add(Button("Công bố bản đã chọn", Publish));
        tabs.Items.Add(new TabItem { Header = "Phiên bản ứng dụng", Content = TablePage(policy, _releases, releaseActions) });
        var devicePanel = new DockPanel(); var create = Button("Cấp thiết bị mới", CreateDevice); DockPanel.SetDock(create, Dock.Right); devicePanel.Children.Add(create); devicePanel.Children.Add(Label("Tài khoản cấp thiết bị", _users));
        // Copying the code is synchronous and needs no session check beyond Run's. The toggle
        // button's action is resolved to enable or disable from the selected row inside
        // ChangeDevice.
        var deviceActions = Row(); deviceActions.Children.Add(Button("Sao chép Code", () => { if (_devices.SelectedItem is DeviceRow selectedDevice) Clipboard.SetText(selectedDevice.Code); return Task.CompletedTask; })); deviceActions.Children.Add(Button("Đặt lại kích hoạt", () => ChangeDevice("reset"))); deviceActions.Children.Add(Button("Khóa / Cho phép sử dụng", () => ChangeDevice("toggle"))); deviceActions.Children.Add(Button("Thu hồi Code", () => ChangeDevice("revoke"))); deviceActions.Children.Add(Button("Yêu cầu bản hiện hành", () => ChangeDevice("require-version"))); deviceActions.Children.Add(Button("Bỏ yêu cầu phiên bản riêng", () => ChangeDevice("clear-version")));
        tabs.Items.Add(new TabItem { Header = "Quản lý thiết bị", Content = TablePage(devicePanel, _devices, deviceActions) });
        _history.Margin = new Thickness(8); tabs.Items.Add(new TabItem { Header = "Lịch sử thay đổi", Content = _history });
        Grid.SetRow(tabs, 1); _body.Children.Add(tabs);
        var close = new Button { Content = "Đóng", Command = CloseDialogCommand }; close.SetResourceReference(StyleProperty, "DialogCloseButton");
        var footerRow = new DockPanel(); DockPanel.SetDock(close, Dock.Right); footerRow.Children.Add(close); var status = new StackPanel { VerticalAlignment = VerticalAlignment.Center }; status.Children.Add(_loading); status.Children.Add(_status); footerRow.Children.Add(status);
        var footer = new Border { Child = footerRow, Margin = new Thickness(0, 8, 0, 0) }; footer.SetResourceReference(StyleProperty, "DialogFooter");
        Grid.SetRow(footer, 2); _body.Children.Add(footer);
        // Changing the platform or channel only re-renders the cached snapshot; it does not fetch
        // again.
        Content = _body; _scope.SelectionChanged += (_, _) => Render(); _channel.SelectionChanged += (_, _) => Render();
        // The first load goes through Run, so it gets the same busy guard, owner check and error
        // display as a button click.
        Loaded += async (_, _) => { DesktopDialogLayout.Prepare(this, Width, Height); await Run(Load); };
    }
    private static Grid TablePage(FrameworkElement header, DataGrid table, FrameworkElement actions) { var grid = new Grid { Margin = new Thickness(8) }; grid.RowDefinitions.Add(new() { Height = GridLength.Auto }); grid.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) }); grid.RowDefinitions.Add(new() { Height = GridLength.Auto }); grid.Children.Add(header); Grid.SetRow(table, 1); grid.Children.Add(table); Grid.SetRow(actions, 2); grid.Children.Add(actions); return grid; }
    private static WrapPanel Row() => new() { Margin = new Thickness(0, 8, 0, 8) };
    /// <summary>
    /// Columns bind by property path on the row objects. Recycling virtualization keeps large
    /// device lists cheap to scroll.
    /// </summary>
    private static void Columns(DataGrid grid, params (string Header, string Path)[] columns) { grid.SetResourceReference(StyleProperty, "ReadOnlyGrid"); VirtualizingPanel.SetVirtualizationMode(grid, VirtualizationMode.Recycling); var style = (Style)System.Windows.Application.Current.FindResource("TableCell"); foreach (var (header, path) in columns) grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path), MinWidth = 110, Width = DataGridLength.Auto, ElementStyle = style }); }
    /// <summary>
    /// Sets the control's automation name to the label text, so screen readers announce the field
    /// by its visible caption.
    /// </summary>
    private static StackPanel Label(string text, FrameworkElement control) { var panel = new StackPanel { Margin = new Thickness(0, 0, 12, 6) }; var label = new TextBlock { Text = text }; label.SetResourceReference(StyleProperty, "FieldLabel"); AutomationProperties.SetName(control, text); panel.Children.Add(label); panel.Children.Add(control); return panel; }
    /// <summary>
    /// Every button built here runs its action through Run. Clicks made while another action is
    /// busy are therefore ignored.
    /// </summary>
    private Button Button(string text, Func<Task> action) { var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 4), VerticalAlignment = VerticalAlignment.Bottom }; button.SetResourceReference(StyleProperty, "OutlineButton"); button.Click += async (_, _) => await Run(action); return button; }
    private async Task Run(Func<Task> action)
    {
        // A second click during an action returns at once instead of queueing.
        if (_busy) return;
        _busy = true; _body.IsEnabled = false; _status.Text = "Đang xử lý…";
        // The in-progress text is cleared only if the action left it unchanged. Messages such as
        // the reload warning from Mutate or the device-created note therefore stay visible.
        try { RequireOwner(); await action(); if (_status.Text == "Đang xử lý…") _status.Text = ""; }
        catch (Exception ex) { if (!_closed) _status.Text = HasOwner ? ex.Message : "Phiên quản trị đã thay đổi."; }
        finally { _busy = false; _body.IsEnabled = true; }
    }
    /// <summary>
    /// True only while the window is open, and the session still has an admin user with the
    /// captured id on the same server session and database, and the account is not blocked.
    /// </summary>
    private bool HasOwner => !_closed && _session.User is { IsAdmin: true } userNow && _userId == userNow.Id && _session.ServerSessionId == _serverSessionId && _session.DatabaseId == _databaseId && !_session.AccountBlocked;
    private void RequireOwner() { if (!HasOwner) throw new PermissionException("Phiên quản trị đã thay đổi."); }
    private async Task Load()
    {
        // Clears the status so the loaded message, or an error, replaces any earlier text.
        RequireOwner(); _loading.Visibility = Visibility.Visible; _status.Text = "";
        // The owner is checked again after the await so that a response arriving after the session
        // changed is discarded rather than rendered. _needsReload is cleared only after a
        // successful Render.
        try { var data = await _store.DeviceRequestAsync<JsonElement>("state"); RequireOwner(); _data = data; _loaded = true; Render(); _needsReload = false; _status.Text = "Đã tải dữ liệu."; }
        finally { _loading.Visibility = Visibility.Collapsed; }
    }
    private async Task<JsonElement> Mutate(string path, object payload)
    {
        // A saved change whose reload failed leaves the snapshot stale. Revisions sent from it
        // would be out of date, so more changes are refused until Load succeeds.
        if (_needsReload) throw new ValidationException("Thay đổi trước đã lưu. Vui lòng tải lại dữ liệu trước khi thao tác tiếp.");
        if (!_loaded) throw new ValidationException("Hãy tải dữ liệu trước khi thực hiện thay đổi.");
        // Serialization uses web defaults (camelCase names), and any requestId already in the
        // payload is removed. The signature then depends only on the change itself.
        var body = JsonSerializer.SerializeToNode(payload, JsonSerializerOptions.Web)!.AsObject(); body.Remove("requestId");
        var signature = path + body.ToJsonString();
        // Example: a publish of release 7 fails on the network and is clicked again. Path and body
        // are identical, so the earlier Guid is reused. Any different change gets a new one.
        if (_pendingSignature != signature) { _pendingSignature = signature; _pendingRequest = Guid.NewGuid(); }
        // The owner is checked right before sending, because the confirmation dialog may have been
        // open while the session changed.
        body["requestId"] = _pendingRequest!.Value; RequireOwner();
        var result = await _store.DeviceRequestAsync<JsonElement>(path, body);
        // Pending state is cleared only after the store call returns. If Load then fails while the
        // owner is still valid, the change stays saved and a reload hint replaces the error. Any
        // other failure propagates to Run.
        RequireOwner(); _pendingRequest = null; _pendingSignature = null; _needsReload = true; try { await Load(); } catch when (HasOwner) { _status.Text = "Đã lưu thay đổi nhưng chưa tải lại được dữ liệu. Vui lòng bấm Tải lại."; } return result;
    }
    /// <summary>
    /// Returns nothing before the first load. GetProperty throws if the snapshot lacks the named
    /// array.
    /// </summary>
    private IEnumerable<JsonElement> Rows(string property) => _loaded ? _data.GetProperty(property).EnumerateArray() : Array.Empty<JsonElement>().AsEnumerable();
    /// <summary>
    /// First throws when no policy exists for the pair. Rendering and policy actions therefore
    /// assume the snapshot holds a policy for every platform and channel shown.
    /// </summary>
    private JsonElement Policy(string scope, string channel) => Rows("policies").First(p => S(p, "scope") == scope && S(p, "channel") == channel);
    private JsonElement Release(long id) => Rows("releases").First(r => L(r, "id") == id);
    /// <summary>
    /// A missing or non-number property reads as 0, which the code treats as "no release".
    /// </summary>
    private static long L(JsonElement e, string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt64() : 0;
    /// <summary>
    /// A missing, null or non-string property reads as an empty string.
    /// </summary>
    private static string S(JsonElement e, string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
    private void Render()
    {
        // Selection events can fire before any data has loaded, so rendering waits until data and
        // both filters are present.
        if (!_loaded || _scope.SelectedItem is null || _channel.SelectedItem is null) return;
        var releases = Rows("releases").Where(r => S(r, "scope") == Scope && S(r, "channel") == Channel).ToArray();
        // Only published releases can be chosen for the policy pickers. The label joins version
        // and build, for example 2.3.0 · 145.
        var options = releases.Where(r => S(r, "status") == "published").Select(r => new Pick(L(r, "id"), S(r, "version") + " · " + S(r, "build"))).ToArray();
        // A policy id of 0, or of a release not in the published list, leaves the picker without a
        // selection, and Apply then rejects the form.
        _current.ItemsSource = options; _minimum.ItemsSource = options; var policy = Policy(Scope, Channel); _current.SelectedValue = L(policy, "currentReleaseId"); _minimum.SelectedValue = L(policy, "minReleaseId");
        _releases.ItemsSource = releases.Select(r => new ReleaseRow(L(r, "id"), S(r, "version"), S(r, "build"), S(r, "status") == "published" ? "Đã phát hành" : "Bản nháp")).ToArray();
        // Selected ids are captured before the item sources are replaced, so the same account and
        // device can be reselected after a reload.
        var selectedAccount = (_users.SelectedItem as Pick)?.Id; var selectedDevice = (_devices.SelectedItem as DeviceRow)?.Id;
        // Keyed by user id. ToDictionary throws if the snapshot lists a user id twice.
        var users = Rows("users").ToDictionary(u => L(u, "id"), u => S(u, "fullName") + " · " + S(u, "userName"));
        var accountOptions = users.Select(u => new Pick(u.Key, u.Value)).ToArray();
        _users.ItemsSource = accountOptions; if (selectedAccount.HasValue) _users.SelectedItem = accountOptions.FirstOrDefault(account => account.Id == selectedAccount.Value);
        // Status is checked in order. Deleted means revoked. Otherwise, not active means not
        // allowed. Otherwise, an empty UUID means waiting for activation, and anything else means
        // activated. Example: active, not deleted, UUID "" gives the waiting state. Owners missing
        // from users get an empty account name.
        var devices = Rows("devices").Select(d => new DeviceRow(L(d, "id"), L(d, "revision"), L(d, "userId"), users.GetValueOrDefault(L(d, "userId"), ""), S(d, "code"), S(d, "deviceName"), S(d, "appVersion"), S(d, "appBuild"), S(d, "operatingSystem"), S(d, "osVersion"), S(d, "deviceUuid"), S(d, "lastLoginAt"), d.GetProperty("isDeleted").GetBoolean() ? "Đã thu hồi" : !d.GetProperty("isActived").GetBoolean() ? "Chưa được phép" : S(d, "deviceUuid") == "" ? "Chờ kích hoạt" : "Đã kích hoạt", S(d, "scope"), S(d, "channel"), d.GetProperty("isActived").GetBoolean(), d.GetProperty("isDeleted").GetBoolean())).ToArray();
        _devices.ItemsSource = devices; if (selectedDevice.HasValue) { _devices.SelectedItem = devices.FirstOrDefault(device => device.Id == selectedDevice.Value); if (_devices.IsVisible && _devices.SelectedItem is DeviceRow selected) _devices.ScrollIntoView(selected); }
        // History rows are read with PascalCase keys, unlike the camelCase keys used for the other
        // arrays.
        _history.ItemsSource = Rows("history").Select(h => new { Action = S(h, "Action"), Admin = L(h, "ActorId"), Time = S(h, "CreatedAt"), Reason = S(h, "Reason") }).ToArray();
    }
    private async Task Apply()
    {
        // Pattern matching on long also rejects a null SelectedValue, so both pickers must hold a
        // published release and the reason must not be blank.
        if (_current.SelectedValue is not long current || _minimum.SelectedValue is not long minimum || string.IsNullOrWhiteSpace(_reason.Text)) throw new ValidationException("Chọn bản hiện hành, mức tối thiểu và nhập lý do.");
        if (!Confirm("Áp dụng chính sách?", "Thiết bị thấp hơn mức tối thiểu sẽ bị khóa sử dụng.")) return;
        var entry = Policy(Scope, Channel);
        // Sends one change for the current platform and channel, carrying the revision of the
        // policy as it appeared in the loaded snapshot.
        await Mutate("policies", new VersionPolicyRequest(Guid.NewGuid(), [new(Scope, Channel, L(entry, "revision"), current, minimum)], _reason.Text));
    }
    private async Task Force(bool all)
    {
        // With all false this is at most the one policy for the current platform. With all true it
        // is every platform's policy in the current channel.
        var selected = Rows("policies").Where(p => S(p, "channel") == Channel && (all || S(p, "scope") == Scope)).ToArray();
        // For a single platform, a policy without a current release stays in targets so the next
        // check can reject it. For all platforms, such policies are dropped and only reported.
        var targets = all ? selected.Where(p => L(p, "currentReleaseId") > 0).ToArray() : selected;
        // Example: in production, android has current release 12, ios has 0 and wpf has 30.
        // Forcing all targets android and wpf and lists ios as not configured. Forcing ios alone
        // throws.
        if (targets.Length == 0 || targets.Any(p => L(p, "currentReleaseId") == 0)) throw new ValidationException("Nền tảng được chọn phải có bản hiện hành.");
        var summary = string.Join("\n", targets.Select(p => S(p, "scope") + ": " + S(Release(L(p, "currentReleaseId")), "version")));
        var otherTargets = selected.Where(p => L(p, "currentReleaseId") == 0).Select(p => S(p, "scope")).ToArray();
        if (all && otherTargets.Length > 0) summary += "\nChưa cấu hình bản được phép sử dụng: " + string.Join(", ", otherTargets) + ".";
        if (!Confirm("Bắt buộc cập nhật?", summary + "\n\nXác nhận mọi bộ cài trên đã sẵn sàng tải và cài đặt. Thiết bị chưa đạt yêu cầu sẽ bị khóa.")) return;
        // Each change sets both the current and the minimum release to the current release id, so
        // devices below the current build fall under the minimum.
        await Mutate("policies", new VersionPolicyRequest(Guid.NewGuid(), targets.Select(p => new PolicyChange(S(p, "scope"), S(p, "channel"), L(p, "revision"), L(p, "currentReleaseId"), L(p, "currentReleaseId"))).ToArray(), "Admin bắt buộc cập nhật"));
    }
    /// <summary>
    /// Shows a nested modal dialog. Run stays busy until the dialog closes, which keeps the main
    /// window disabled meanwhile.
    /// </summary>
    private Task Register()
    {
        var dialog = new DialogWindow { Owner = this, Title = "Đăng ký bản phát hành" };
        // Release order and additional builds have no length limit here. Order is validated only
        // as a positive integer when saving.
        var version = new TextBox { MaxLength = 64 }; var build = new TextBox { MaxLength = 64 }; var order = new TextBox(); var additional = new TextBox(); var url = new TextBox { MaxLength = 2000 };
        var panel = new StackPanel { Margin = new Thickness(16, 12, 4, 12) };
        var scope = new TextBlock { Text = Scope.ToUpperInvariant() + " · " + Channel, Margin = new Thickness(0, 0, 0, 12) }; scope.SetResourceReference(StyleProperty, "Caption"); panel.Children.Add(scope);
        var row = new AdaptiveGrid { MinimumColumnWidth = 215, MaximumColumns = 2, Gap = 8 }; row.Children.Add(Label("Phiên bản", version)); row.Children.Add(Label("Build", build)); row.Children.Add(Label("Thứ tự phát hành", order)); row.Children.Add(Label("Build bổ sung (cách nhau bằng dấu phẩy)", additional)); panel.Children.Add(row); panel.Children.Add(Label("Đường dẫn cập nhật HTTPS", url));
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        var save = new Button { Content = "Lưu bản nháp", IsDefault = true, Margin = new Thickness(8, 0, 8, 0) }; var close = new Button { Content = "Đóng", IsCancel = true }; close.SetResourceReference(StyleProperty, "DialogCloseButton");
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom }; buttons.Children.Add(save); buttons.Children.Add(close);
        var footerRow = new DockPanel(); DockPanel.SetDock(buttons, Dock.Right); footerRow.Children.Add(buttons); footerRow.Children.Add(error);
        var footer = new Border { Child = footerRow }; footer.SetResourceReference(StyleProperty, "DialogFooter");
        var page = new DockPanel(); DockPanel.SetDock(footer, Dock.Bottom); page.Children.Add(footer); page.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }); dialog.Content = page;
        // While a save is in flight and the session is still valid, closing is cancelled, so the
        // request cannot outlive its dialog.
        var saving = false; dialog.Closing += (_, e) => { if (saving && HasOwner) e.Cancel = true; };
        // The save calls Mutate directly, not through Run. Additional builds are split on commas,
        // trimmed and stripped of empty entries, so " 101, ,102" becomes 101 and 102. Setting
        // DialogResult closes the dialog, and is only done if it is still showing.
        save.Click += async (_, _) => { if (saving) return; if (!long.TryParse(order.Text, out var number) || number <= 0) { error.Text = "Thứ tự phát hành phải là số nguyên dương."; order.Focus(); return; } saving = true; page.IsEnabled = false; error.Text = "Đang lưu…"; try { await Mutate("releases", new ReleaseInput(Guid.NewGuid(), Scope, Channel, version.Text, build.Text, number, url.Text, "", additional.Text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))); saving = false; if (dialog.IsVisible) dialog.DialogResult = true; } catch (Exception ex) { error.Text = HasOwner ? ex.Message : "Phiên quản trị đã thay đổi."; } finally { saving = false; page.IsEnabled = true; } };
        // Returns after the dialog closes. Any error from saving was already shown in the dialog's
        // own footer.
        DesktopDialogLayout.Prepare(dialog, 680, 430); dialog.ShowDialog(); return Task.CompletedTask;
    }
    /// <summary>
    /// Publishing needs a selected release row and confirmation. The confirmation text states that
    /// the current and minimum policy are left unchanged.
    /// </summary>
    private async Task Publish() { if (_releases.SelectedItem is not ReleaseRow row) throw new ValidationException("Chọn một bản phát hành."); if (!Confirm("Công bố bản phát hành?", row.Version + " · " + row.Build + "\nXác nhận đã kiểm tra đường dẫn và khả năng nâng cấp giữ dữ liệu. Bản hiện hành và mức tối thiểu chưa thay đổi.")) return; await Mutate("releases/publish", new PublishReleaseRequest(Guid.NewGuid(), row.Id)); }
    private async Task CreateDevice()
    {
        if (_users.SelectedItem is not Pick user) throw new ValidationException("Chọn tài khoản cấp thiết bị.");
        // If the follow-up reload failed, the grid still holds old rows, so the new device cannot
        // be selected.
        var result = await Mutate("devices", new CreateDeviceRequest(Guid.NewGuid(), user.Id, Channel)); if (_needsReload) return;
        // The created row is matched by the id returned from the store, read with L, and by the
        // chosen user.
        var created = _devices.Items.OfType<DeviceRow>().FirstOrDefault(row => row.Id == L(result, "id") && row.UserId == user.Id);
        if (created is null) return;
        _devices.SelectedItem = created; _devices.ScrollIntoView(created); _status.Text = "Đã cấp mã thiết bị cho " + user.Label + ".";
    }
    private async Task ChangeDevice(string action)
    {
        if (_devices.SelectedItem is not DeviceRow row) throw new ValidationException("Chọn một thiết bị."); if (row.Revoked) throw new ValidationException("Code đã bị thu hồi.");
        // Toggle is decided from the row's state as of the last load: an active device is
        // disabled, an inactive one enabled.
        if (action == "toggle") action = row.Active ? "disable" : "enable";
        long? releaseId = null;
        // Requiring the current version needs the platform and channel stored on the device. The
        // release id comes from that pair's policy, not from the filters at the top.
        if (action == "require-version")
        {
            if (string.IsNullOrEmpty(row.Scope) || string.IsNullOrEmpty(row.Channel)) throw new ValidationException("Thiết bị chưa kích hoạt.");
            // Example: a device on ios and qa whose policy has current release 9 is pinned to
            // release 9. A current release of 0 is rejected below.
            releaseId = L(Policy(row.Scope, row.Channel), "currentReleaseId");
            if (releaseId == 0) throw new ValidationException("Chưa có bản hiện hành.");
        }
        var verb = action switch { "reset" => "Đặt lại kích hoạt", "enable" => "Cho phép sử dụng", "disable" => "Khóa thiết bị", "revoke" => "Thu hồi Code", "require-version" => "Yêu cầu bản hiện hành", "clear-version" => "Bỏ yêu cầu phiên bản riêng", _ => action };
        var consequence = action switch { "reset" => "Phiên cũ sẽ hết hiệu lực. Giữ Code, trạng thái cho phép và yêu cầu phiên bản riêng. Người dùng cần nhập lại Code.", "enable" => "Thiết bị được sử dụng sau khi kiểm tra tài khoản và phiên bản.", "disable" => "Thiết bị sẽ mất quyền sử dụng ứng dụng.", "revoke" => "Code sẽ bị thu hồi vĩnh viễn và thiết bị sẽ mất quyền sử dụng.", "require-version" when releaseId is { } releaseTarget => $"Thiết bị cần dùng {row.Scope?.ToUpperInvariant()} {S(Release(releaseTarget), "version")} · build {S(Release(releaseTarget), "build")}.", "clear-version" => "Thiết bị vẫn phải đạt bản tối thiểu của nền tảng và kênh phát hành.", _ => "" };
        if (!Confirm(verb + "?", $"{row.Account}\nCode: {row.Code}\n\n{consequence}")) return;
        // Clearing is sent as the require-version action with a null release id. Only the
        // confirmation text differs from requiring a version.
        if (action == "clear-version") action = "require-version";
        // The row revision from the last load goes with the action, and the device id is part of
        // the path.
        await Mutate($"devices/{row.Id}", new DeviceMutation(Guid.NewGuid(), row.Revision, action, "Admin quản lý thiết bị", releaseId));
    }
    /// <summary>
    /// Shared confirmation helper. Every mutating action except registration asks before calling
    /// Mutate.
    /// </summary>
    private static bool Confirm(string title, string text) => DesktopMessages.Confirm(title, text, "Xác nhận");

    /// <summary>
    /// Combo box item: Id is the selected value and Label the displayed text.
    /// </summary>
    private sealed record Pick(long Id, string Label);
    private sealed record ReleaseRow(long Id, string Version, string Build, string Status);
    /// <summary>
    /// Flat view of one device from the snapshot. Revision, UserId, Active and Revoked drive the
    /// actions and are not shown as columns.
    /// </summary>
    private sealed record DeviceRow(long Id, long Revision, long UserId, string Account, string Code, string Device, string Version, string Build, string OperatingSystem, string OsVersion, string Uuid, string LastLogin, string Status, string Scope, string Channel, bool Active, bool Revoked);
}

using System;
using System.Linq;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Application;

///<summary>Use-case rules for independent product lot administration.</summary>
public static class ProductLots
{
  ///<summary>Create operation name.</summary>
  public const string Create = "product-lots.create";
  ///<summary>Edit operation name.</summary>
  public const string Edit = "product-lots.edit";
  ///<summary>Delete operation name.</summary>
  public const string Delete = "product-lots.delete";
  ///<summary>Contract header whose value is only a sanitized V2 diagnostic outcome.</summary>
  public const string OutcomeHeader = "X-CymeLio-Product-Lot-Outcome";

  ///<summary>Maps a lot operation to its exact direct authorization.</summary>
  public static ActionPermission? Action(string operation) => operation switch
  {
    Create => ActionPermission.CreateProductLot,
    Edit => ActionPermission.EditProductLot,
    Delete => ActionPermission.DeleteProductLot,
    _ => null
  };

  ///<summary>Requires V2 and direct lot visibility in Admin or Factory.</summary>
  public static bool CanView(AppUser user, AppPlatform platform, long factory)
    => platform == AppPlatform.Wpf && (factory == 1 || factory == 5) && Services.Access.Can(user, MenuId.ProductLots, platform, factory);

  ///<summary>Requires view access plus the exact mutating permission.</summary>
  public static bool CanChange(AppUser user, AppPlatform platform, long factory, string operation)
    => Action(operation) is { } action && CanView(user, platform, factory) && Services.Access.CanPerform(user, action, platform, factory);

  ///<summary>Returns whether the lot still uses a deterministic generated code.</summary>
  public static bool FixedCode(Serial lot)
    => SerialCodes.IsDaily(lot.Code) || (lot.ProductionLotDate is not null && SerialCodes.IsAutomaticLot(lot.Code));

  ///<summary>Validates editable fields and preserves unchanged optimistic concurrency.</summary>
  public static ProductLotChange Validate(ProductLotChange change, Serial? original, string? creationName = null)
  {
    // A supplied creationName replaces the client name untrimmed. A null code becomes empty and
    // fails the length check.
    string code = change.Code?.Trim() ?? "", name = creationName ?? change.Name?.Trim() ?? "";
    string? note = change.Note?.Trim();
    // Lengths count UTF-16 chars after trimming.
    if (code.Length is < 1 or > 64 || code.Any(char.IsControl))
      throw new ValidationException("Mã lô cần từ 1 đến 64 ký tự và không chứa ký tự điều khiển.", nameof(change.Code));
    // Generated codes stay fixed on edit. The trimmed input is compared, so surrounding spaces
    // alone do not count as a change.
    if (original is not null && FixedCode(original) && code != original.Code)
      throw new ValidationException("Mã lô tự sinh được giữ cố định.", nameof(change.Code));
    // A new or changed code may not take a generated-code form, while keeping the original code
    // passes. On create there is no original, so any generated-form code is rejected.
    if (code != original?.Code && (SerialCodes.IsAutomaticLot(code) || SerialCodes.IsDaily(code)))
      throw new ValidationException("Mã này dành cho lô tự sinh. Vui lòng nhập mã khác.", nameof(change.Code));
    if (name.Length is < 1 or > 200 || name.Any(char.IsControl))
      throw new ValidationException("Tên lô cần từ 1 đến 200 ký tự và không chứa ký tự điều khiển.", nameof(change.Name));
    // Only length and NUL are checked here, so other control characters pass.
    if (note?.Length > 1024 || note?.Contains('\0') == true)
      throw new ValidationException("Ghi chú tối đa 1.024 ký tự.", nameof(change.Note));
    // Expected is carried through unchanged, and a blank note is stored as null.
    return change with { Code = code, Name = name, Note = string.IsNullOrEmpty(note) ? null : note };
  }
}

///<summary>Client command for independent product lot administration.</summary>
public sealed record ProductLotChange(string Code, string Name, string? Note, Serial? Expected = null);

///<summary>Lot list plus the server database identity used by browser-local creation caches.</summary>
public sealed record ProductLotDirectory(Guid DatabaseId, Serial[] Lots);

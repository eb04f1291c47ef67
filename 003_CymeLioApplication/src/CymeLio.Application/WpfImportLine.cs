/*
 * Immutable record holding one imported item's id, code, name and decimal quantity.
 */
namespace CymeLio.Application;

public sealed record WpfImportLine(
    long Id,
    string Code,
    string Name,
    decimal Quantity);

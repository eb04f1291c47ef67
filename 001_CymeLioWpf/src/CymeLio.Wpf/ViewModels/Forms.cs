/*
 * Backs one editable quantity row. Each text change is passed to the owner's callback, and the
 * shown amount is recomputed as the parsed quantity times the base price. Parse first checks the
 * text with SortingLine.FitsInput, then calls Quantities.Parse. TryRead turns validation or
 * overflow failures into the row's Error text instead of throwing.
 */
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using CymeLio.Presentation.Modules;
using WpfMessageBox = System.Windows.MessageBox;

namespace CymeLio.Wpf.ViewModels;

/// <summary>
/// One numeric entry row. Owns its text (validated on save) and reports each edit through a callback.
/// </summary>
public sealed class EntryQuantityRow : ObservableObject
{
    private readonly long _id; private readonly int _index;
    private readonly string _code, _name, _unit; private readonly decimal _basePrice;
    private readonly Action<string> _update;
    private string _text;
    private string _error;

    public EntryQuantityRow(long id, int index, string code, string name, string unit, decimal basePrice, string text, Action<string> update)
    { _id = id; _index = index; _code = code; _name = name; _unit = unit; _basePrice = basePrice; _update = update; _text = text; _error = ""; }

    public long Id => _id;
    public int Index => _index;
    public string Ordinal => $"Dòng {_index:00}";
    public string Code => _code;
    public string Name => _name;
    public string Unit => _unit;
    public string Price => Display.Rate(_basePrice);
    public string Amount
    {
        get
        {
            // Invalid or overflowing input shows a dash, so this getter does not throw while the
            // user is still typing.
            try { return Display.Money(Parse() * _basePrice); }
            catch (Exception ex) when (ex is ValidationException or OverflowException) { return "—"; }
        }
    }

    public string NumberText
    {
        get => _text;
        // Only a real change clears the old error, notifies the owner and refreshes Amount, so
        // assigning the same text does nothing.
        set { if (Set(ref _text, value)) { Error = ""; _update(value); Changed(nameof(Amount)); } }
    }

    public decimal Parse()
    {
        if (!SortingLine.FitsInput(_text)) throw new ValidationException("Nhập số không âm, tối đa hai chữ số thập phân.", null);
        return Quantities.Parse(_text);
    }

    public bool TryRead(out decimal number)
    {
        try { number = Parse(); Error = ""; return true; }
        catch (Exception ex) when (ex is ValidationException or OverflowException)
        { number = 0; Error = ex is ValidationException ? ex.Message : "Số lượng vượt giới hạn."; return false; }
    }

    public bool HasError => Error.Length > 0;
    public string Error { get => _error; set { if (Set(ref _error, value)) Changed(nameof(HasError)); } }
}

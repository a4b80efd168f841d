/*
 * Holds a named, editable spectrum for T2 rows in a bound view, with each band editable through
 * the indexer.
 */
using TordeZo.BuildingAcoustics.Core.Mvvm;

namespace TordeZo.BuildingAcoustics.Core;

public class EditableT2Measurement : BindableBase
{
    private string _name;
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public double[] Data { get; }

    public EditableT2Measurement() : this(string.Empty, new double[Const.AirborneFrequenciesCount])
    { }

    public EditableT2Measurement(string name, double[] data)
    {
        Name = name;
        // Data is a copy, so edits never reach the caller's array.
        Data = new double[data.Length];
        for (int i = 0; i < data.Length; i++)
        {
            Data[i] = data[i];
        }
    }

    public double this[int i]
    {
        get =>Data[i];
        set
        {
            Data[i] = value;
            // "Item[]" is the property name bindings watch for indexer changes; Data itself is
            // never reassigned.
            OnPropertyChanged("Item[]");
        }
    }
}

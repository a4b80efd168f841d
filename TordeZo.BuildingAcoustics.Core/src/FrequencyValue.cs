/*
 * Wraps one frequency band's value for binding, together with its reference value, a flag text and
 * its position in a series; every property except Frequency and Value carries DontSave.
 */
using TordeZo.BuildingAcoustics.Core.Mvvm;

namespace TordeZo.BuildingAcoustics.Core;

public class FrequencyValue : BindableBase
{
    private int _frequency;
    public int Frequency
    {
        get => _frequency;
        set => SetProperty(ref _frequency, value);
    }

    private double _value;
    public double Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }

    private double _refValue;
    [DontSave]
    public double RefValue
    {
        get => _refValue;
        set => SetProperty(ref _refValue, value);
    }

    private string _flag;
    [DontSave]
    public string Flag
    {
        get => _flag;
        set => SetProperty(ref _flag, value);
    }

    public FrequencyValue(int frequency, double value, double refValue, string flag)
    {
        // Backing fields are set directly, so construction raises no change notifications.
        _frequency = frequency;
        _value = value;
        _refValue = refValue;
        _flag = flag;
    }

    /// <summary>
    /// IsFirst, IsMiddle and IsLast are not set by the constructor and stay false until assigned.
    /// </summary>
    private bool _isFirst;
    [DontSave]
    public bool IsFirst
    {
        get => _isFirst;
        set => SetProperty(ref _isFirst, value);
    }

    private bool _isMiddle;
    [DontSave]
    public bool IsMiddle
    {
        get => _isMiddle;
        set => SetProperty(ref _isMiddle, value);
    }

    private bool _isLast;
    [DontSave]
    public bool IsLast
    {
        get => _isLast;
        set => SetProperty(ref _isLast, value);
    }
}

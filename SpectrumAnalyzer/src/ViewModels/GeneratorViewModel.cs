/*
 * Exposes signal-generator settings for binding: mode, tone frequency, sweep range, duration and
 * level. Each setter clamps its value, raises change notices and, when the value changed, pushes a
 * fresh SignalOptions to the owner's generator through Configure. PlayCommand starts or stops that
 * generator through the owner, then Refresh updates the caption, output name, command state and
 * status text.
 */
using System;
using SpectrumAnalyzer.Services;

namespace SpectrumAnalyzer.ViewModels;

public sealed class GeneratorViewModel:ObservableObject
{
    private readonly MainViewModel _owner;
    private int _mode;
    public string[] Modes{get;}={"Sine wave","Logarithmic sweep","Multitone"};
    public AsyncCommand PlayCommand{get;}
    private double _frequency=440,_from=30,_to=18000,_duration=12,_level=-30;
    private string _status="Plays through the same output the analyzer monitors";
    /// <summary>
    /// Toggles playback by the generator's current state, then refreshes. A failure shows its
    /// message as Status and is passed to the owner, and the command is disabled while the owner is
    /// busy.
    /// </summary>
    public GeneratorViewModel(MainViewModel owner){_owner=owner;PlayCommand=new AsyncCommand(async()=>{if(_owner.Generator.IsRunning)await _owner.StopGeneratorAsync();else await _owner.StartGeneratorAsync(Options());Refresh();},e=>{Set(ref _status,e.Message,nameof(Status));_owner.ReportError(e);},()=>!_owner.IsBusy);}
    /// <summary>
    /// Values outside 0..2 are clamped, and Options casts the int to SignalKind.
    /// </summary>
    public int Mode{get=>_mode;set{if(Set(ref _mode,Math.Clamp(value,0,2)))
    {Configure();Changed(nameof(IsTone));Changed(nameof(IsSweep));}}}
    public bool IsTone=>Mode==0; public bool IsSweep=>Mode==1;
    public double Frequency{get=>_frequency;set{if(Set(ref _frequency,Valid(value,20,20000,440)))
    {Changed(nameof(FrequencyPosition));Configure();}}}
    /// <summary>
    /// Logarithmic slider scale over three decades, where 0 maps to 20 Hz and 100 to 20000 Hz. For
    /// example, 440 Hz reads about 44.7, and position 50 sets about 632 Hz.
    /// </summary>
    public double FrequencyPosition{get=>Math.Log10(Frequency/20)/3*100;set=>Frequency=20*Math.Pow(1000,Math.Clamp(value,0,100)/100);}
    public double From{get=>_from;set{if(Set(ref _from,Valid(value,20,20000,30)))Configure();}}
    public double To{get=>_to;set{if(Set(ref _to,Valid(value,20,20000,18000)))Configure();}}
    public double Duration{get=>_duration;set{if(Set(ref _duration,Valid(value,2,120,12)))Configure();}}
    public double Level{get=>_level;set{if(Set(ref _level,Valid(value,-60,-6,-30)))
    {Changed(nameof(LevelLabel));Configure();}}}
    public string LevelLabel=>$"{Level:0} dBFS".Replace('-','−');
    public string Caption=>_owner.Generator.IsRunning?"■  Stop generator":"▶  Play signal";
    public string Status=>_status; public string Output=>_owner.SelectedDevice?.Name??"Default output";
    private SignalOptions Options()=>new((SignalKind)Mode,Frequency,From,To,Duration,Level,0);
    private void Configure()=>_owner.Generator.Configure(Options());
    /// <summary>
    /// Non-finite input such as NaN takes the fallback, while finite input is clamped, so 25000 Hz
    /// becomes 20000.
    /// </summary>
    private static double Valid(double value,double min,double max,double fallback)
    {return double.IsFinite(value)?Math.Clamp(value,min,max):fallback;}
    /// <summary>
    /// While running, Status shows the signal's current frequency, except in multitone mode.
    /// </summary>
    public void Refresh(){Changed(nameof(Caption));Changed(nameof(Output));PlayCommand.Refresh();
    Set(ref _status,_owner.Generator.IsRunning?(Mode==2?"Multitone active · twelve tones":
    $"Playing {_owner.Generator.Signal?.CurrentFrequency:0.#} Hz"):"Plays through the same output the analyzer monitors",nameof(Status));}
}

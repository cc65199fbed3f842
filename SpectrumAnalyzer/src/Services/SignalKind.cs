/*
 * Lists the kinds of test signal: tone, sweep and multitone.
 */
namespace SpectrumAnalyzer.Services;

public enum SignalKind { Tone, Sweep, Multitone }

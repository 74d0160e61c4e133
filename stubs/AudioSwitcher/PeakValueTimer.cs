// Stand-in for the AudioSwitcher.AudioApi.CoreAudio package's peak-meter poll. AudioEndpointTable
// models no peak meters, so each tick has nothing to read; the timer runs as the library's does
// until CoreAudioCompatibility detaches it.
using System.Timers;

namespace AudioSwitcher.AudioApi.CoreAudio;

public static class PeakValueTimer
{
    private static readonly System.Timers.Timer _peakValueTimer = Start();

    private static System.Timers.Timer Start()
    {
        var timer = new System.Timers.Timer(50);
        timer.Elapsed += TimerTick;
        timer.Start();
        return timer;
    }

    private static void TimerTick(object? sender, ElapsedEventArgs args)
    {
    }
}

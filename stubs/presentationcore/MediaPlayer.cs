// Stand-in for WPF's PresentationCore under Mono, which has no WPF. Voice keeps a static MediaPlayer field,
// so Mono must load that type before any Voice.Say (new order, design start, done, failed) can run. Voice only
// plays inside a running WPF Application, which never exists under Mono, so the player is never made here:
// the type is all that is needed. Built beside the tests only; the program on Windows uses the real one.
namespace System.Windows.Media
{
    public class MediaPlayer { }
}

// STAND-IN for WPF's PresentationCore, for Mono only (WPF does not exist there); it is put beside
// the tests, never beside the program on Windows. It holds the one type a static field of the
// program names, Voice.player (MediaPlayer): without it class Voice cannot load under Mono, so every
// Voice.Say (Agent.NewDeskJob, QueueBuild, Failed) throws. Nothing plays here: Voice reaches the
// player only through a WPF Application, which Mono does not have.
namespace System.Windows.Media
{
    public class MediaPlayer { }
}

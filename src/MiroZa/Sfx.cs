using System.Media;
using Microsoft.Win32;

namespace MiroZa
{
    /// <summary>The window's sound cues, played with the Windows system sounds. "Button sounds"
    /// (Settings menu) turns them all on or off; the choice is kept in the registry like Voice.On.</summary>
    static class Sfx
    {
        const string Key = @"Software\RushLayoutDesk\Agent";

        public static bool On
        {
            // A missing value or a registry error counts as on.
            get { try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key)) return (k == null ? null : k.GetValue("sfx") as string) != "0"; } catch { return true; } }
            set { try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("sfx", value ? "1" : "0"); } catch { } }
        }

        public static void Click() { Play(SystemSounds.Beep); }          // any button
        public static void Start() { Play(SystemSounds.Question); }      // work came in / a run begins
        public static void Alert() { Play(SystemSounds.Exclamation); }   // something needs you, or failed
        public static void Done() { Play(SystemSounds.Asterisk); }       // finished

        // A sound that cannot play is never worth an error.
        static void Play(SystemSound s) { if (On) { try { s.Play(); } catch { } } }
    }
}

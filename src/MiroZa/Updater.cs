using System;

namespace MiroZa
{
    /// <summary>The program's own updates: the passive background check and the --apply-update run.</summary>
    static class Updater
    {
        public class Info { }

        public static bool Minimized;

        public static int ApplyAsSystem() { throw new NotImplementedException("issue: updates"); }
        public static void Start() { throw new NotImplementedException("issue: updates"); }
        public static Info Fetch() { throw new NotImplementedException("issue: updates"); }
    }
}

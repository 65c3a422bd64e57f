/*
 * Plain data carried between the layout steps: a host error, a piece sized and placed in inches,
 * and a picked piece with a role.
 */
using System;

namespace CorelAiLayout
{
    internal class HostError : Exception { public HostError(string message) : base(message) { } }

    /// One picture: its width and height in inches.
    internal class Piece
    {
        public int Id;
        public double WIn, HIn;
        public double Left, Top;
        public string Name = "";
        public string Path = "";
        /// the size in pixels, rounded, not floored.
        public const double PxPerIn = 150;
        /// <summary>
        /// At 150 px per inch, a height of 3.333 in gives 499.95, which rounds to 500 px where
        /// flooring would give 499.
        /// </summary>
        public int W { get { return (int)Math.Round(WIn * PxPerIn); } }
        public int H { get { return (int)Math.Round(HIn * PxPerIn); } }
    }

    internal class Picked
    {
        public int Id;
        public string Name = "";
        public double WIn, HIn;
        public string Role = "";
        public string Key { get { return Id + ":" + Role; } }
    }
}

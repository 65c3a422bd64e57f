using System;
using System.Collections.Generic;

namespace MiroZa
{
    /// <summary>The Design Grabber picture tools (remove background, layout upscales, own prompt),
    /// run on the account server like Upscaler.Generate.</summary>
    static class DgTools
    {
        public class Tool
        {
            public string Id = "", Label = "", Prompt = "", Note = "", Cost = "", ToolId = "", Operation = "", Provider = "", Model = "";
            public bool Custom;
        }

        /// <summary>The files the last run produced (the layer stack shows them).</summary>
        public static readonly List<string> LastFiles = new List<string>();

        public static string Run(Tool tool, string file, string prompt, Action<string> progress) { throw new NotImplementedException("issue: Design Grabber tools"); }
    }
}

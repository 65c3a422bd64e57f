using System;
using System.Collections.Generic;

namespace MiroZa
{
    /// <summary>The Telegram Bot API client the agent's order bot runs on. No token: off.</summary>
    internal class Telegram
    {
        readonly string token;

        public Telegram(string token) { this.token = (token ?? "").Trim(); }

        public bool On { get { return token.Length > 0; } }

        public void Send(long chat, string text, object keyboard = null) { throw new NotImplementedException("issue 4"); }
        public long SendPhoto(long chat, string file, string caption, object keyboard = null) { throw new NotImplementedException("issue 4"); }
        public List<object> GetUpdates(long offset, int timeoutSec) { throw new NotImplementedException("issue 4"); }
        public void Download(string fileId, string file) { throw new NotImplementedException("issue 4"); }
        public void AnswerButton(string callbackId, string text = null) { throw new NotImplementedException("issue 4"); }
        public void RemoveButtons(long chat, long messageId) { throw new NotImplementedException("issue 4"); }
        public static object Keyboard(params string[][] rows) { throw new NotImplementedException("issue 4"); }
    }
}

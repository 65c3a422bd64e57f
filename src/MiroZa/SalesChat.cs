using System;
using System.Collections.Generic;

namespace MiroZa
{
    /// <summary>One Telegram client's order draft, kept in Root\drafts\&lt;chat&gt;.</summary>
    internal class SalesChat
    {
        public long Chat;
        public string Name = "", Dir = "", Step = "", Garment = "", App = "", Team = "";
        public int MockupImage, PendingLogo;
        public bool Ready;
        public object Order;
        public List<object> Images = new List<object>(), History = new List<object>(), Logos = new List<object>();
        public List<string> Details = new List<string>();

        public static SalesChat Load(string dir, long chat) { throw new NotImplementedException("issue 4"); }
        public void Write() { throw new NotImplementedException("issue 4"); }
        public object BuildOrder() { throw new NotImplementedException("issue 4"); }
        public string Summary() { throw new NotImplementedException("issue 4"); }
        public string ImagePath(int n) { throw new NotImplementedException("issue 4"); }
    }
}

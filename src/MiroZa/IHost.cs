using System.Collections.Generic;
using CorelAiLayout;

namespace MiroZa
{
    /// <summary>The design program one job is built in: CorelDRAW, Photoshop or Illustrator.</summary>
    internal interface IHost
    {
        string Name { get; }
        void Open(string file);
        void Close(string file);
        List<Piece> Scan();
        void Delete(int id);
        void Place(List<CorelSide.PlaceItem> items, List<string> fonts);
        void PlaceLogo(int targetId, string file, string name, double cx, double cy, double w, double h);
        void Export(IList<int> ids, string file, int maxEdge);
        void Save(int cdrVersion);
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using CorelAiLayout;

namespace MiroZa
{
    internal partial class Designer
    {
        void ReadZones(Job j, IHost h, List<Piece> pieces, Dictionary<string, Piece> map) { throw new NotImplementedException("issue 6"); }
        static bool BackgroundOnly(Job j) { throw new NotImplementedException("issue 6"); }
        static bool AsIs(Job j) { throw new NotImplementedException("issue 6"); }
        static string Brief(Job j) { throw new NotImplementedException("issue 6"); }
        void UpscalePanels(Job j, Dictionary<string, Piece> map) { throw new NotImplementedException("issue 6"); }
        void Standardize(Job j, Dictionary<string, object> texts) { throw new NotImplementedException("issue 6"); }
        object UpscaleArt(string role, object set, Piece piece) { throw new NotImplementedException("issue 6"); }
        double[] Spot(string key) { throw new NotImplementedException("issue 6"); }
        void DrawGuide(string blankPng, string outFile, Piece front, Piece back) { throw new NotImplementedException("issue 6"); }
        static IEnumerable Shapes(object page) { throw new NotImplementedException("issue 6"); }
        static object TraceBitmapShape(object app, object shape) { throw new NotImplementedException("issue 6"); }
    }
}

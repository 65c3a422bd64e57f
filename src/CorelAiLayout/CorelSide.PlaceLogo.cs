using System;

namespace CorelAiLayout
{
    internal static partial class CorelSide
    {
        /// <summary>
        /// Scales the image uniformly so it fits bw of the shape's width and bh of its height.
        /// Example: 200-wide shape, bw 0.5, 400-wide image gives 0.25.
        /// </summary>
        public static void PlaceLogo(object appObj,int targetId,string file,string name,double cx,double cy,double bw,double bh){object a=appObj;object b=Doc(appObj);dynamic db=b;
// Unit is restored and the command group closed in finally, so a failed placement still leaves one
// undo step and the document's own unit.
db.BeginCommandGroup("CORELDRAW-AI-LAYOUT place logo");int old=(int)db.Unit;db.Unit=1;
// Y grows upward here: the centre sits cy of the height below the top edge, so the image's top is
// half its height above that.
try{object t=FindById(b,targetId);dynamic dt=t;double lx=(double)dt.LeftX,ty=(double)dt.TopY,tw=(double)dt.SizeWidth,th=(double)dt.SizeHeight;object im=Import(a,b,file);dynamic di=im;di.Name=name;double iw=(double)di.SizeWidth,ih=(double)di.SizeHeight,sc=Math.Min(bw*tw/iw,bh*th/ih);di.SetSize(iw*sc,ih*sc);double x=lx+cx*tw-(double)di.SizeWidth/2.0,y=ty-cy*th+(double)di.SizeHeight/2.0;di.Move(x-(double)di.LeftX,y-(double)di.TopY);Clip(im,t);}
finally{db.Unit=old;db.EndCommandGroup();try{db.ClearSelection();}catch{}}}
    }
}

/*
 * Imports a logo file into the document, scales it to fit a fraction of a target shape, centers it
 * at a relative point in that shape and clips it to the target, all inside one command group.
 */
using System;

namespace CorelAiLayout
{
    internal static partial class CorelSide
    {
        public static void PlaceLogo(object appObj,int targetId,string file,string name,double cx,double cy,double bw,double bh){dynamic doc=Doc(appObj);
// Inches give target and logo measurements one unit. The finally block restores the old unit and
// ends the group even if import fails.
doc.BeginCommandGroup("CORELDRAW-AI-LAYOUT place logo");int old=(int)doc.Unit;doc.Unit=cdrInch;
// The smaller ratio keeps aspect: bw=0.5, tw=4, iw=1 gives 2 and bh=0.5, th=2, ih=2 gives 0.5, so
// 0.5. cy counts down from the target's top.
try{dynamic target=FindById(doc,targetId);double lx=(double)target.LeftX,ty=(double)target.TopY,tw=(double)target.SizeWidth,th=(double)target.SizeHeight;dynamic logo=Import(appObj,doc,file);logo.Name=name;double iw=(double)logo.SizeWidth,ih=(double)logo.SizeHeight,sc=Math.Min(bw*tw/iw,bh*th/ih);logo.SetSize(iw*sc,ih*sc);double x=lx+cx*tw-(double)logo.SizeWidth/2.0,y=ty-cy*th+(double)logo.SizeHeight/2.0;logo.Move(x-(double)logo.LeftX,y-(double)logo.TopY);Clip(logo,target);}
finally{doc.Unit=old;doc.EndCommandGroup();try{doc.ClearSelection();}catch{}}}
    }
}

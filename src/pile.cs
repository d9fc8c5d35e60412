/*
 * Simulates snow lying along a horizontal edge as a heightfield of columns ColW units apart. Add
 * deposits and Knock removes snow; Step runs Relax to level steep slopes, eases the displayed
 * heights toward the real ones and rebuilds Geo through Build. Build smooths and shapes those
 * heights into closed polygons, split wherever snow is absent. Resize moves the strip, keeps
 * overlapping snow and returns what fell outside, and Dirty tells callers whether another Step is
 * needed.
 */
using System;
using System.Collections.Generic;
namespace Zalbevel{
/// <summary>
/// seed is |Id| mod 97, giving each pile its own phase in the cap and shape ripples.
/// </summary>
sealed class Pile{public readonly long Id;public double Left,Width,Top;public const double ColW=3;public double[]H,Shown,Cap;public bool[]Mask;public List<Pt[]>Geo;public bool Dirty=true;readonly double seed;
 public static bool PixelMode=false;
 public Pile(long id,double left,double width,double top){Id=id;Left=left;Width=width;Top=top;seed=(Math.Abs(id)%97);Alloc(width);}
 /// <summary>
 /// Width 100 gives 100/3+1 = 34 columns, never fewer than 2; caps range from 12.8 to 20, and every
 /// call resets all heights to zero and every mask entry to true.
 /// </summary>
 void Alloc(double width){int n=Math.Max(2,(int)(width/ColW)+1);H=new double[n];Shown=new double[n];Cap=new double[n];Mask=new bool[n];for(int i=0;i<n;i++){Cap[i]=20*(0.82+0.18*Math.Sin(i*0.09+seed));Mask[i]=true;}}
 public int Col(double x){int c=(int)((x-Left)/ColW);return(c<0||c>=H.Length)?-1:c;}
 /// <summary>
 /// Y grows downward, so the surface is H above Top; NaN marks an x with no column or a masked-out
 /// one.
 /// </summary>
 public double Surface(double x){int c=Col(x);if(c<0||!Mask[c])return Double.NaN;return Top-H[c]-0.5;}
 /// <summary>
 /// Spreads the amount 25/50/25 over the column and its neighbours; whatever would exceed a
 /// column's cap is lost.
 /// </summary>
 public void Add(double x,double amount){int c=Col(x);if(c<0)return;double[]w={0.25,0.5,0.25};for(int k=0;k<3;k++){int i=c-1+k;if(i>=0&&i<H.Length){H[i]=Math.Min(Cap[i],H[i]+amount*w[k]);}}Dirty=true;}
 /// <summary>
 /// One left-to-right pass; half the slope beyond 1.1 plus any cap step moves downhill, e.g. equal
 /// caps with 5 and 2 become 4.05 and 2.95.
 /// </summary>
 void Relax(){int n=H.Length;for(int i=0;i<n-1;i++){double R=1.1,a=H[i]-H[i+1],cap=Cap[i]-Cap[i+1];double th=R+Math.Max(0,cap),th2=R+Math.Max(0,-cap);if(a>th){double t=(a-th)*0.5;H[i]-=t;H[i+1]=Math.Min(Cap[i+1],H[i+1]+t);}else if(a<-th2){double t=(-a-th2)*0.5;H[i+1]-=t;H[i]=Math.Min(Cap[i],H[i]+t);}}}
 /// <summary>
 /// Shown closes 20% of the gap per step when rising and 50% when falling, snapping within 0.02;
 /// Dirty stays true while any column still moves.
 /// </summary>
 public void Step(){Relax();bool moving=false;for(int i=0;i<H.Length;i++){double d=H[i]-Shown[i];if(Math.Abs(d)>0.02){Shown[i]+=d*(d>0?0.2:0.5);moving=true;}else Shown[i]=H[i];}Geo=Build();Dirty=moving;}
 /// <summary>
 /// Gaussian smoothing over ±8 columns, divided by the weight sum so ends are not dimmed.
 /// </summary>
 List<Pt[]>Build(){int N=H.Length-1;var s=new double[H.Length];for(int i=0;i<=N;i++){double sum=0,ws=0;for(int k=-8;k<=8;k++){int j=i+k;if(j<0||j>N)continue;double w=Math.Exp(-(k*k)/18.0);sum+=Shown[j]*w;ws+=w;}s[i]=sum/ws;}
  List<Pt[]>geo=new List<Pt[]>();List<Pt>cur=new List<Pt>();bool inSegment=false;
  // Each polygon is closed by base points at Top+0.5 under its first and last x; runs under 2
  // points are dropped.
  void Flush(){if(cur.Count>=2){if(PixelMode)cur=new List<Pt>(Scene.Steps(cur.ToArray(),Top+0.5,6));}if(cur.Count>=2){var pts=new Pt[cur.Count+2];pts[0]=new Pt(cur[0].X,Top+0.5);for(int i=0;i<cur.Count;i++)pts[i+1]=cur[i];pts[pts.Length-1]=new Pt(cur[cur.Count-1].X,Top+0.5);geo.Add(pts);}cur.Clear();}
  for(double x=0;x<=Width;x+=ColW){double fi=Math.Max(0,Math.Min(N,x/ColW));int a=(int)fi,b=Math.Min(N,a+1);double f=fi-a;bool alive=Mask[(int)Math.Round(fi)];double edge=Math.Min(x,Width-x);
   double h=s[a]*(1-f)+s[b]*f;
   h*=(1+0.20*Math.Sin(x*0.021+1.7+seed)+0.11*Math.Sin(x*0.047+0.4+seed)+0.05*Math.Sin(x*0.11+2.2));
   // A hump scales the middle up, e.g. at mid-strip the factor is about 1.22 before the ripple.
   double st=x/Math.Max(1,Width);h*=0.72+0.5*Math.Sin(Math.PI*st)+0.18*Math.Sin(x*0.03+1.1+seed);
   // Within 44 units of an end the height tapers, from sin(π/90) ≈ 0.035 at the edge to 1 at 44.
   if(edge<44)h*=Math.Sin((edge+1)/45*Math.PI/2);
   h=Math.Max(0,Math.Min(26,h));
   // Within 8 units of an end the base drops along a quarter circle of radius 8, reaching 8 below
   // Top+0.5 at the very edge.
   double baseY=Top+0.5;if(edge<8)baseY=Top+0.5+(8-Math.Sqrt(Math.Max(0,64-((8-edge)*(8-edge)))));
   // Masked or near-empty samples end the current polygon, so gaps split the drift.
   if(!alive||h<0.3){if(inSegment){Flush();inSegment=false;}}else{inSegment=true;cur.Add(new Pt(Left+x,baseY-h));}}
  if(inSegment)Flush();return geo;}
 /// <summary>
 /// Uses the same 0.3 threshold below which Build draws nothing.
 /// </summary>
 public bool HasSnow(){for(int i=0;i<H.Length;i++)if(Mask[i]&&H[i]>0.3)return true;return false;}
 /// <summary>
 /// Removes a parabolic bite of at least 2 columns radius, 85% at the center and 63.75% halfway
 /// out, and returns the total removed.
 /// </summary>
 public double Knock(double x,double halfW){double released=0;int c=Col(x);if(c<0)return 0;int rad=Math.Max(2,(int)(halfW/ColW));for(int i=Math.Max(0,c-rad);i<=Math.Min(H.Length-1,c+rad);i++){double d=(i-c)/(double)rad;double t=H[i]*Math.Max(0,1-d*d)*0.85;H[i]-=t;released+=t;}Dirty=true;return released;}
 /// <summary>The window slides: the part of the pile outside the new strip is returned as spilled and removed from it.</summary>
 public List<(double,double)> Resize(double left,double width,double top){var oldH=H;var oldMask=Mask;var oldLeft=Left;var spilled=new List<(double,double)>();
  // Only every second old column is tested, with a 1-unit tolerance; spilled entries are (world x,
  // height) for columns over 0.8.
  for(int c=0;c<oldH.Length;c+=2){double wx=oldLeft+c*ColW;if(wx<left-1||wx>left+width+1){if(oldMask[c]&&oldH[c]>0.8)spilled.Add((wx,oldH[c]));}}
  Left=left;Width=width;Top=top;Alloc(width);
  // Each new column takes the nearest old column at the same world x; Shown matches H so carried
  // snow does not animate, and masked-out snow is dropped.
  for(int i=0;i<H.Length;i++){double src=(left+i*ColW-oldLeft)/ColW;if(src<0||src>oldH.Length-1)continue;int si=(int)Math.Round(src);if(!oldMask[si])continue;H[i]=Math.Min(Cap[i],oldH[si]);Shown[i]=H[i];}
  Dirty=true;return spilled;}
}
}
